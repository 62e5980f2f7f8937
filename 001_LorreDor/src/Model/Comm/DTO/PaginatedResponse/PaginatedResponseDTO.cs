/*
 * Paging numbers shared by every paginated response; each subclass adds its own typed Data list.
 */
namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedResponseDTO
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public int Count { get; set; }
        public int TotalCount { get; set; }
    }
}
