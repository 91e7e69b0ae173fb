/*
 * Posts a JSON factoryReset body built from the given code and message, such as code 10 with a
 * reason text.
 */
using System.Net.Http;
using System.Text;

namespace Pritatro.Common.Communication
{
    public class HttpFactoryReset : HttpMessageBase
    {
        public HttpFactoryReset(int code, string msg)
            : base(HttpMethod.Post, HttpWrapperConstants.FactoryReset)
        {
            FactoryReset reset = new FactoryReset(new ReasonClass(code, msg));

            // JSONHelper produces the object's JSON text, which is sent as UTF-8 with content type
            // application/json.
            HttpContent postContent = new StringContent(JSONHelper.ToString(reset), Encoding.UTF8, HttpWrapperContentTypes.Json);
            RequestMessage.Content = postContent;
        }
    }
}
