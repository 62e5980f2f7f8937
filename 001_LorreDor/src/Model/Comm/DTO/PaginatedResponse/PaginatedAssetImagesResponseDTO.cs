using System.Collections.Generic;
using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    /// <summary>
    /// One page of asset images; the paging fields come from the base class.
    /// </summary>
    public class PaginatedAssetImagesResponseDTO : PaginatedResponseDTO
    {
        public List<InventoryAssetImage> Data { get; set; }
    }
}
