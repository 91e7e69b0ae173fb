/*
 * Runs one HTTP request per message synchronously, under a timeout taken from the message rather
 * than the client. The response is handed back to the message to interpret.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Sends <see cref="HttpMessageBase"/> messages to a device whose base address ends in "/".
    /// </summary>
    public class HttpMessageExecutor : IMessageExecutor, IDisposable
    {
        private readonly HttpClient _client;

        public HttpMessageExecutor(Uri baseAddress)
        {
            // The infinite client timeout leaves the per-message cancellation token as the only
            // time limit.
            _client = new HttpClient { BaseAddress = baseAddress, Timeout = Timeout.InfiniteTimeSpan };
        }

        public void SendAndReceiveMessage(IMessage msg)
        {
            MultiPipeMessageWrapper wrapper = msg as MultiPipeMessageWrapper;
            // Unwraps a MultiPipeMessageWrapper when given one. Anything that is not an
            // HttpMessageBase fails the cast with InvalidCastException.
            HttpMessageBase message = (HttpMessageBase)(wrapper != null ? wrapper.Message : msg);

            // disposing the request closes the files that uploads stream from
            using (message.RequestMessage)
            using (CancellationTokenSource timeout = new CancellationTokenSource(message.ReadTimeout))
            {
                HttpResponseMessage response;
                try
                {
                    // Blocks the calling thread. Cancellation by the ReadTimeout token surfaces as
                    // TaskCanceledException, which is rethrown as HttpRequestTimeout with the
                    // original as the inner exception.
                    response = _client.SendAsync(message.RequestMessage, timeout.Token).GetAwaiter().GetResult();
                }
                catch (TaskCanceledException e)
                {
                    throw new CommonException(CommonErrorCode.HttpRequestTimeout, e);
                }
                // Runs before the request is disposed, so HandleResponse still sees a live request
                // message.
                message.HandleResponse(response);
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
