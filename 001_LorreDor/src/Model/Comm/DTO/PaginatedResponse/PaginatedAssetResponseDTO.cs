/*
 * One page of asset response DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedAssetResponseDTO : PaginatedResponseDTO
    {
        public List<AssetResponseDTO> Data { get; set; }
    }
}
