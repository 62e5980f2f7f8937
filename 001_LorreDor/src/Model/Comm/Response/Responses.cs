/*
 * Typed envelopes for server answers. BaseResponse uses the recurring-generic pattern: each
 * subclass passes itself as TSelf, so the shared Success and Error factories return that subclass
 * rather than the base. Most subclasses are one line and only fix the body type. A few add Success
 * overloads that take the arguments in the other order or take no body.
 */
using System.Collections.Generic;
using LorreDor.Data.Enums;
using LorreDor.Model.Comm.DTO;
using LorreDor.Model.Comm.DTO.PaginatedResponse;
using LorreDor.Model.DB;

namespace LorreDor.Model.Comm.Response
{
    /// <summary>
    /// Answer of one server call: Status is true on success, Response tells what happened and Data
    /// holds the body.
    /// </summary>
    public class BaseResponse<T, TSelf> where TSelf : BaseResponse<T, TSelf>, new()
    {
        public bool Status { get; set; }
        public ApiResponse Response { get; set; }
        public T Data { get; set; }

        /// <summary>
        /// Builds a TSelf through the new() constraint with Status true; for example,
        /// LoginResponse.Success(dto, r) returns a LoginResponse whose Data is dto.
        /// </summary>
        public static TSelf Success(T data, ApiResponse response)
        {
            return new TSelf { Status = true, Response = response, Data = data };
        }

        /// <summary>
        /// Data stays at default(T), so callers must check Status before reading Data.
        /// </summary>
        public static TSelf Error(ApiResponse response)
        {
            return new TSelf { Status = false, Response = response };
        }
    }

    public class LoginResponse : BaseResponse<LoginResponseDTO, LoginResponse> { }
    public class RefreshBearerResponse : BaseResponse<RefreshBearerDTO, RefreshBearerResponse> { }
    public class SynchronizationResponse : BaseResponse<SynchronizationDTO, SynchronizationResponse> { }
    public class SynchronizationStatusResponse : BaseResponse<SyncStatusDTO, SynchronizationStatusResponse> { }
    public class PaginatedInventoriesResponse : BaseResponse<PaginatedInventoriesDTO, PaginatedInventoriesResponse> { }
    public class PaginatedAssetResponse : BaseResponse<PaginatedAssetResponseDTO, PaginatedAssetResponse> { }
    public class PaginatedLocationResponse : BaseResponse<PaginatedLocationResponseDTO, PaginatedLocationResponse> { }
    public class PaginatedCostCenterResponse : BaseResponse<PaginatedCostCenterResponseDTO, PaginatedCostCenterResponse> { }
    public class PaginatedAssetOwnerResponse : BaseResponse<PaginatedAssetOwnerResponseDTO, PaginatedAssetOwnerResponse> { }
    public class PaginatedOrganizationResponse : BaseResponse<PaginatedOrganizationResponseDTO, PaginatedOrganizationResponse> { }
    public class PaginatedAssetImagesResponse : BaseResponse<PaginatedAssetImagesResponseDTO, PaginatedAssetImagesResponse> { }
    public class UserListResponse : BaseResponse<PaginatedUserResponseDTO, UserListResponse> { }
    public class LanguagesResponse : BaseResponse<List<SupportedLanguage>, LanguagesResponse> { }
    public class AssetImageResponse : BaseResponse<InventoryAssetImage, AssetImageResponse> { }
    public class InventoryAssetImageResponse : BaseResponse<InventoryAssetImageDTO, InventoryAssetImageResponse> { }

    public class InventoryResponse : BaseResponse<InventoryDTO, InventoryResponse>
    {
        /// <summary>
        /// Overload with the arguments swapped; it forwards to the base Success(data, response), so
        /// both orders build the same InventoryResponse.
        /// </summary>
        public static InventoryResponse Success(ApiResponse response, InventoryDTO data)
        {
            return Success(data, response);
        }
    }

    public class UserProfileResponse : BaseResponse<UserProfileDTO, UserProfileResponse>
    {
        /// <summary>
        /// Same swapped-order forwarding as InventoryResponse, for profiles.
        /// </summary>
        public static UserProfileResponse Success(ApiResponse response, UserProfileDTO data)
        {
            return Success(data, response);
        }
    }

    /// <summary>
    /// For calls whose answer body is ignored.
    /// </summary>
    public class NoContentResponse : BaseResponse<object, NoContentResponse>
    {
        /// <summary>
        /// Passes null as the body, since T is object and no content is expected.
        /// </summary>
        public static NoContentResponse Success(ApiResponse response)
        {
            return Success(null, response);
        }
    }

    /// <summary>
    /// Same body-less shape as NoContentResponse, kept as a type of its own.
    /// </summary>
    public class SyncResponse : BaseResponse<object, SyncResponse>
    {
        public static SyncResponse Success(ApiResponse response)
        {
            return Success(null, response);
        }
    }
}
