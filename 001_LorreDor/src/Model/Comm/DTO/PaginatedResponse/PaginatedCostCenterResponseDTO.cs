/*
 * One page of cost center DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedCostCenterResponseDTO : PaginatedResponseDTO
    {
        public List<CostCenterDTO> Data { get; set; }
    }
}
