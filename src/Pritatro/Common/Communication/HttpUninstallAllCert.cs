/*
 * Sends a bodiless POST to certificate/uninstallAllCACerts, checked only by the base status
 * handling.
 */
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpUninstallAllCert : HttpMessageBase
    {
        public HttpUninstallAllCert()
            : base(HttpMethod.Post, HttpWrapperConstants.UninstallAllCA)
        {
        }
    }
}
