/*
 * Uploads a set of configuration files to config in a single multipart/form-data POST, and turns
 * the service's custom status codes into specific CommonException error codes. Each dictionary
 * entry becomes one octet-stream part. Any status outside the custom list falls through to the
 * base check.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Collections.Generic;

using Pritatro.Common.CustomException;

namespace Pritatro.Common.Communication
{
    public class HttpProvUploadConfig : HttpMessageBase
    {
        /// <summary>
        /// Keys are file names and values are open streams that StreamContent reads when the
        /// request is sent, so the streams must stay open until then. An empty dictionary gives a
        /// multipart body with no parts.
        /// </summary>
        public HttpProvUploadConfig(Dictionary<string, Stream> configFiles)
            : base(HttpMethod.Post, HttpWrapperConstants.ProvConfig)
        {
            var content = new MultipartFormDataContent();
            foreach (var item in configFiles)
            {
                var fileContent = new StreamContent(item.Value);
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(HttpWrapperContentTypes.OctetStream);
                // Wraps the key in double quotes and passes it as both the part name and the file
                // name, so key cfg.xml is given as the quoted string "cfg.xml" for both.
                string quotedFileName = "\"" + item.Key + "\"";
                content.Add(fileContent, quotedFileName, quotedFileName);
            }
            RequestMessage.Content = content;
        }

        protected override void HandleResponseStatusCode(HttpResponseMessage response)
        {
            // Switches on the numeric code before the base success test, so each listed code
            // throws its own error code and message. For example, 421 reports the config service
            // as busy, and 463 reports a failed connection to TC.
            switch ((int)response.StatusCode)
            {
                case 419:
                    throw new CommonException(CommonErrorCode.HttpProvConfigFileRejected, "Configuration failed. Config service rejected invalid files.");
                case 421:
                    throw new CommonException(CommonErrorCode.HttpProvConfigServiceBusy, "Configuration failed. Config service is busy.");

                case 461:
                    throw new CommonException(CommonErrorCode.Http_LICENSE_TC_FAILURE, "TC license Operation failed.");
                case 462:
                    throw new CommonException(CommonErrorCode.Http_CONFIG_TC_FAILURE, "TC config update failed.");
                case 463:
                    throw new CommonException(CommonErrorCode.Http_CONNECT_TC_FAILURE, "Connect to TC failure.");

                case 471:
                    throw new CommonException(CommonErrorCode.Http_LICENSE_MNIS_FAILURE, "MNIS license operation failed.");
                case 472:
                    throw new CommonException(CommonErrorCode.Http_CONFIG_MNIS_FAILURE, "MNIS config update failed.");

                case 481:
                    throw new CommonException(CommonErrorCode.Http_LICENSE_UEM_FAILURE, "UEM license operation failed.");
                case 482:
                    throw new CommonException(CommonErrorCode.Http_CONFIG_UEM_FAILURE, "UEM config update failed (FUTURE).");

                case 491:
                    throw new CommonException(CommonErrorCode.Http_IP_CHANGE_FAILURE, "IP address change failed.");
                case 492:
                    throw new CommonException(CommonErrorCode.Http_NTP_CHANGE_FAILURE, "NTP address change failure.");
                // Any other code, success included, goes to the base check, which throws only for
                // codes outside 200–299.
                default:
                    base.HandleResponseStatusCode(response);
                    break;
            }
        }
    }
}
