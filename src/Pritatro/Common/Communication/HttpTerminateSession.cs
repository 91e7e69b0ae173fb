/*
 * Posts a terminateSession JSON body built from a code and message, such as code 10 when a job is
 * complete.
 */
using System.Net.Http;
using System.Text;

namespace Pritatro.Common.Communication
{
    public class HttpTerminateSession : HttpMessageBase
    {
        public HttpTerminateSession(int code, string msg)
            : base(HttpMethod.Post, HttpWrapperConstants.TerminateSession)
        {
            TerminateSession session = new TerminateSession(new ReasonClass(code, msg));

            // No media type is given, so StringContent labels this JSON text/plain.
            HttpContent postContent = new StringContent(JSONHelper.ToString(session), Encoding.UTF8);
            RequestMessage.Content = postContent;
        }
    }
}
