/*
 * Serves as the base for every HTTP request type here. A subclass constructor passes the method
 * and relative path, then adds headers or content to RequestMessage. Once a reply exists,
 * HandleResponse stores it and rejects a non-success status, and overrides call it first before
 * reading the body. The byte-buffer build path of BaseMessage is not supported.
 */
using System;
using System.Net;
using System.Net.Http;

using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpMessageBase : BaseMessage
    {
        public HttpRequestMessage RequestMessage { get; private set; }
        public HttpResponseMessage ResponseMessage { get; private set; }

        /// <summary>
        /// Valid only after HandleResponse has stored a response; before that, ResponseMessage is
        /// null.
        /// </summary>
        public HttpStatusCode ResultCode
        {
            get
            {
                return ResponseMessage.StatusCode;
            }
        }

        protected HttpMessageBase(HttpMethod method, Uri relativePath)
        {
            RequestMessage = new HttpRequestMessage(method, relativePath);
        }

        /// <summary>
        /// A string path becomes a relative Uri, for example appInventory.
        /// </summary>
        protected HttpMessageBase(HttpMethod method, string relativePath)
        {
            RequestMessage = new HttpRequestMessage(method, relativePath);
        }

        public override int BuildCommandMessage(byte[] sendBuffer)
        {
            throw new NotSupportedException();
        }

        public override void DecodeReplyMessage(byte[] replyBuffer, int offset, int length)
        {
            // Copies the slice into a fresh buffer starting at 0: offset 4 and length 10 copy
            // replyBuffer[4..13] into a 10-byte array.
            _myReplyBuffer = new byte[length];
            Array.Copy(replyBuffer, offset, _myReplyBuffer, 0, length);
        }

        public virtual void HandleResponse(HttpResponseMessage response)
        {
            ResponseMessage = response;
            HandleResponseStatusCode(response);
        }

        /// <summary>
        /// Overridable so a subclass can map specific codes first. Here any code outside 200–299
        /// throws; for example, 404 gives "Unexpected HTTP response status code: 404".
        /// </summary>
        protected virtual void HandleResponseStatusCode(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                throw new CommonException(CommonErrorCode.HttpReplyUnexpectedStatus, String.Concat("Unexpected HTTP response status code: ", (int)response.StatusCode));
            }
        }
    }
}
