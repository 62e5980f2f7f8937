/*
 * Applies reader inventory configuration through one call with no inputs or result.
 */
namespace LorreDor.RFID.CYNENIA
{
    public interface IInventoryConfigurator
    {
        void Configure();

    }
}
