/*
 * Outcome of a call that yields an inventory; the constructor leaves Data null.
 */
using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.Result
{
    public class InventoryResult : StatusResult
    {
        public Inventory Data { get; set; }

        public InventoryResult(bool status, string description) : base(status, description)
        {
        }
    }
}
