/*
 * One page of user response DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedUserResponseDTO : PaginatedResponseDTO
    {
        public List<UserResponseDTO> Data { get; set; }
    }
}
