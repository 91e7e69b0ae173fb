/*
 * Carries a single password string as a data contract, serialized under the JSON key Password with
 * its capital P.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class AuthenticatePassword
    {
        [DataMember]
        public string Password { get; set; }

        public AuthenticatePassword(string password)
        {
            Password = password;
        }
    }
}
