/*
 * Fetches the installed-app list as JSON and parses it into an AppInventory by either of two
 * paths: DecodeReplyMessage for a raw reply buffer, or HandleResponse for an HttpResponseMessage.
 */
using System.Net.Http;
using System.Text;

namespace Pritatro.Common.Communication
{
    public class HttpListApp : HttpMessageBase
    {
        public AppInventory ResponseData { get; set; }

        public HttpListApp()
            : base(HttpMethod.Get, HttpWrapperConstants.AppInventory)
        {
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.Json));
        }

        public override void DecodeReplyMessage(byte[] replyBuffer, int offset, int length)
        {
            base.DecodeReplyMessage(replyBuffer, offset, length);

            // Decodes the copy the base made, which starts at index 0, so length bounds the text
            // and offset is no longer needed.
            string jsonString = Encoding.UTF8.GetString(_myReplyBuffer, 0, length);
            ResponseData = JSONHelper.Parse<AppInventory>(jsonString);
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);

            // Runs after the base status check, so only success replies are parsed; the read
            // blocks until the body arrives.
            string jsonString = response.Content.ReadAsStringAsync().Result;
            ResponseData = JSONHelper.Parse<AppInventory>(jsonString);
        }
    }
}
