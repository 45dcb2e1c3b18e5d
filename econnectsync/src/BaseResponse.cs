/*
 * Empty IBaseResponse, used as the result type of calls whose answer carries no data.
 */
namespace econnect.sync
{
    public class BaseResponse: IBaseResponse
    {
        public BaseResponse()
        {
        }
    }
}
