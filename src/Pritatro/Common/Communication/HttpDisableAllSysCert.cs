/*
 * Sends a bodiless POST to certificate/disableAllSystemCACerts, checked only by the base status
 * handling.
 */
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpDisableAllSysCert : HttpMessageBase
    {
        public HttpDisableAllSysCert()
            : base(HttpMethod.Post, HttpWrapperConstants.DisableAllSysCA)
        {
        }
    }
}
