/*
 * One page of role DTOs plus inherited paging counts.
 */
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedRoleResponseDTO : PaginatedResponseDTO
    {
        public List<RoleDTO> Data { get; set; }
    }
}
