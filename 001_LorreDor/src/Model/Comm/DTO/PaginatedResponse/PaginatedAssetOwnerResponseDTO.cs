/*
 * One page of asset owner DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedAssetOwnerResponseDTO : PaginatedResponseDTO
    {
        public List<AssetOwnerDTO> Data { get; set; }
    }
}
