using Pritatro.Common.Communication;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpProvUpdatePassword : HttpMessageBase
    {
        public HttpProvUpdatePassword(string password)
            : base(HttpMethod.Put, HttpWrapperConstants.ProvUser)
        {
            HttpContent formData = new FormUrlEncodedContent(
                new[] { new KeyValuePair<string, string>(HttpWrapperConstants.Password, password) });
            RequestMessage.Content = formData;
        }
    }
}
