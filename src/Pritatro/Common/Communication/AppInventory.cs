/*
 * Wraps a list of App records under the JSON key appInventory, the shape HttpListApp parses from
 * the device reply.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class AppInventory
    {
        [DataMember]
        public List<App> appInventory { get; set; }

        public AppInventory()
        {
            appInventory = new List<App>();
        }
    }
}
