/*
 * Removes an app by posting with no body to deleteAppInventory/<appName>, for example
 * deleteAppInventory/demo.
 */
using System;
using System.Net.Http;

namespace Pritatro.Common.Communication
{
    public class HttpRemoveApp : HttpMessageBase
    {
        public HttpRemoveApp(string appName)
            : base(HttpMethod.Post, String.Concat(HttpWrapperConstants.DeleteAppInventory, "/", appName))
        {
        }
    }
}
