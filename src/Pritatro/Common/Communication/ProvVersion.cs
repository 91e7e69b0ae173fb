/*
 * Receives the provisioning version reply parsed by HttpProvGetVersion: a TC version plus
 * schema-version and timestamp pairs for config, SAC and TG, all kept as strings.
 */
using System.Runtime.Serialization;

namespace Pritatro.Common.Communication
{
    [DataContract]
    public class ProvVersion
    {
        /// <summary>
        /// JSON keys match the property names exactly, mixed casing included, so TcVersion and
        /// configSchemaVersion must be spelled as the reply spells them; renaming a property
        /// changes the key.
        /// </summary>
        [DataMember]
        public string TcVersion { get; set; }

        [DataMember]
        public string configSchemaVersion { get; set; }

        [DataMember]
        public string configTimestamp { get; set; }

        [DataMember]
        public string SACSchemaVersion { get; set; }

        [DataMember]
        public string SACTimestamp { get; set; }

        [DataMember]
        public string TGSchemaVersion { get; set; }

        [DataMember]
        public string TGTimestamp { get; set; }

        public ProvVersion(string tcVersion,
            string configSchemaVersion, string configTimestamp,
            string sacSchemaVersion, string sacTimestamp,
            string tgSchemaVersion, string tgTimestamp)
        {
            this.TcVersion = tcVersion;
            this.configSchemaVersion = configSchemaVersion;
            this.configTimestamp = configTimestamp;
            this.SACSchemaVersion = sacSchemaVersion;
            this.SACTimestamp = sacTimestamp;
            this.TGSchemaVersion = tgSchemaVersion;
            this.TGTimestamp = tgTimestamp;
        }
    }
}
