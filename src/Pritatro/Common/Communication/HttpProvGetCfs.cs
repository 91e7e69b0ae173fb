/*
 * Reads the CFS hardware ID from cfs_hardware_id as text, accepting either text/html or
 * text/plain.
 */
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpProvGetCfs : HttpMessageBase
    {
        /// <summary>
        /// Filled by HandleResponse with the body exactly as returned, with no trimming or parsing;
        /// null until then.
        /// </summary>
        public string CFSHardwareID;

        public HttpProvGetCfs()
            : base(HttpMethod.Get, HttpWrapperConstants.ProvCFSHWID)
        {
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.TextHtml));
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.TextPlain));
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);
            // Read only after the base status check, so a failed request leaves this field unset.
            CFSHardwareID = response.Content.ReadAsStringAsync().Result;
        }
    }
}
