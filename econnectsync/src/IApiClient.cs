/*
 * Declares the asynchronous contract for a remote API: one call that refreshes a token from a
 * client id and refresh token, and one save call for each synced entity kind, each wrapped in a
 * typed Response.
 */
using System.Threading.Tasks;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using System.Drawing.Imaging;
using Newtonsoft.Json.Linq;

namespace econnect.sync
{
    public interface IApiClient
    {
        /// <summary>
        /// Read and write, so callers can replace the token used by the other calls.
        /// </summary>
        string AccessToken { get; set; }

        Task<Response<RefreshTokenData>> RefreshToken(string clientId, string refreshToken);
        Task<Response<BaseResponse>> SaveReferences(ReferencesRequest request);
        Task<Response<BaseResponse>> SavePhases(PhasesRequest request);
        Task<Response<BaseResponse>> SavePhaseReferences(PhaseReferencesRequest request);
        Task<Response<BaseResponse>> SaveComponents(ComponentsRequest request);
        Task<Response<BaseResponse>> SaveWorkOrders(WorkOrdersRequest request);
        Task<Response<BaseResponse>> SaveWorkers(WorkersRequest request);
    }
}
