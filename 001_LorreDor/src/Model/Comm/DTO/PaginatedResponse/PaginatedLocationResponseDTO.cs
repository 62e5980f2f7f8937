/*
 * One page of location DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedLocationResponseDTO : PaginatedResponseDTO
    {
        public List<LocationDTO> Data { get; set; }
    }
}
