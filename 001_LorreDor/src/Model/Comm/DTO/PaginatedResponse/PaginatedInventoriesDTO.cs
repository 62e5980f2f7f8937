/*
 * One page of inventory DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedInventoriesDTO : PaginatedResponseDTO
    {
        public List<InventoryDTO> Data { get; set; }
    }
}
