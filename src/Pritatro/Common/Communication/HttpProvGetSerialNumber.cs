/*
 * Reads the device serial number from serial as text, accepting either text/html or text/plain.
 */
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpProvGetSerialNumber : HttpMessageBase
    {
        /// <summary>
        /// Filled by HandleResponse with the body exactly as returned, with no trimming; null until
        /// then.
        /// </summary>
        public string SerialNumber;

        public HttpProvGetSerialNumber()
            : base(HttpMethod.Get, HttpWrapperConstants.ProvSerialNumber)
        {
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.TextHtml));
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.TextPlain));
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);
            // Read only after the base status check, so a failed request leaves this field unset.
            SerialNumber = response.Content.ReadAsStringAsync().Result;
        }
    }
}
