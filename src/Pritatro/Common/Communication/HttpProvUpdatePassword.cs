/*
 * Sends the new password with PUT to updateuser as an application/x-www-form-urlencoded form whose
 * one field is named password.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpProvUpdatePassword : HttpMessageBase
    {
        public HttpProvUpdatePassword(string password)
            : base(HttpMethod.Put, HttpWrapperConstants.ProvUser)
        {
            // Form encoding escapes the value, so a b&c is sent as password=a+b%26c.
            HttpContent formData = new FormUrlEncodedContent(
                new[] { new KeyValuePair<string, string>(HttpWrapperConstants.Password, password) });
            RequestMessage.Content = formData;
        }
    }
}
