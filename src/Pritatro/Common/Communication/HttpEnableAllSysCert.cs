/*
 * Sends a bodiless POST to certificate/enableAllSystemCACerts, checked only by the base status
 * handling.
 */
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpEnableAllSysCert : HttpMessageBase
    {
        public HttpEnableAllSysCert()
            : base(HttpMethod.Post, HttpWrapperConstants.EnableAllSysCA)
        {
        }
    }
}
