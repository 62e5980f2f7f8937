/*
 * Reports the outcome of a paged query. Success records the page, count and total count, while
 * Error leaves all three at zero.
 */
namespace LorreDor.Model.Comm.Result
{
    public class PaginatedResult : StatusResult
    {
        public int Page { get; set; }
        public int Count { get; set; }
        public int TotalCount { get; set; }

        public PaginatedResult(bool status, string description) : base(status, description)
        {
            
        }

        /// <summary>
        /// The values are stored as given, with no check that page or count fit within totalCount.
        /// </summary>
        public static PaginatedResult Success(int page, int count, int totalCount, string description = "")
        {
            return new PaginatedResult(true, description) { Page = page, Count = count, TotalCount = totalCount };
        }

        public static PaginatedResult Error(string description = "")
        {
            return new PaginatedResult(false, description);
        }
    }
}
