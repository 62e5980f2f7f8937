using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.Result
{
    public class InventoryResult : StatusResult
    {
        public Inventory Data { get; set; }

        public InventoryResult(bool status, string description) : base(status, description)
        {
        }

        public static InventoryResult Success(Inventory data, string description = "")
        {
            return new InventoryResult(true, description) { Data = data };
        }

        public static new InventoryResult Error(string description = "")
        {
            return new InventoryResult(false, description);
        }
    }
}
