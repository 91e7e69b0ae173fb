/*
 * Posts a password to the password path and parses the JSON reply as DeviceInventory, either by
 * decoding a raw reply buffer or through HandleResponse.
 */
using System.Net.Http;
using System.Text;

namespace Pritatro.Common.Communication
{
    public class HttpPasswordAuthenticate : HttpMessageBase
    {
        public DeviceInventory ResponseData { get; set; }

        public HttpPasswordAuthenticate(string password)
            : base(HttpMethod.Post, HttpWrapperConstants.Password)
        {
            // The password is sent as the bare body text in UTF-8, not wrapped in JSON; with no
            // media type given, StringContent labels it text/plain.
            HttpContent postContent = new StringContent(password, Encoding.UTF8);
            RequestMessage.Content = postContent;
            RequestMessage.Headers.Accept.Clear();
            RequestMessage.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue(HttpWrapperContentTypes.Json));
        }

        public override void DecodeReplyMessage(byte[] replyBuffer, int offset, int length)
        {
            base.DecodeReplyMessage(replyBuffer, offset, length);

            // Decodes the base's copy from index 0 up to length.
            string jsonString = Encoding.UTF8.GetString(_myReplyBuffer, 0, length);
            ResponseData = JSONHelper.Parse<DeviceInventory>(jsonString);
        }

        public override void HandleResponse(HttpResponseMessage response)
        {
            base.HandleResponse(response);

            string jsonString = response.Content.ReadAsStringAsync().Result;
            // Runs only after the base accepted the status; an empty or non-JSON body makes the
            // parse throw.
            ResponseData = JSONHelper.Parse<DeviceInventory>(jsonString);
        }
    }
}
