/*
 * One page of organization DTOs; unlike the sibling DTOs, Data here is a public field.
 */
using LorreDor.Model.Comm.DTO;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace LorreDor.Model.Comm.DTO.PaginatedResponse
{
    public class PaginatedOrganizationResponseDTO : PaginatedResponseDTO
    {
        public List<OrganizationDTO> Data;
    }
}
