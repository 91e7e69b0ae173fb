/*
 * Models the license list reply: a list of License records, each with one featureName, under the
 * key licenseInventory.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class License
    {
        [DataMember]
        public string featureName { get; set; }

        public License(string name)
        {
            featureName = name;
        }
    }

    [DataContract]
    public class LicenseInventory
    {
        [DataMember]
        public List<License> licenseInventory { get; set; }

        /// <summary>
        /// Parsing does not run this constructor, so the list is null if the JSON lacks
        /// licenseInventory.
        /// </summary>
        public LicenseInventory()
        {
            licenseInventory = new List<License>();
        }
    }
}
