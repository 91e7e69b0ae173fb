/*
 * Plain serializable containers with no behavior. PBBReadData groups a list of PBBApp entries,
 * each with a name, version name, numeric version code and label, together with a list of license
 * strings and three version strings.
 */
using System;
using System.Collections.Generic;

namespace Pritatro.Common.Communication.Pba
{
    [Serializable]
    public class PBBApp
    {
        public string Name
        {
            get;
            set;
        }

        public string VersionName
        {
            get;
            set;
        }

        public int VersionCode
        {
            get;
            set;
        }

        public string Label
        {
            get;
            set;
        }
    }

    [Serializable]
    public class PBBReadData
    {
        public List<PBBApp> Apps
        {
            get;
            set;
        }

        public List<string> License
        {
            get;
            set;
        }

        public string FirmwareVersion
        {
            get;
            set;
        }

        public string PBBFirmwareVersion
        {
            get;
            set;
        }

        public string CodeplugVersion
        {
            get;
            set;
        }

        public PBBReadData()
        {
            // Both lists start empty rather than null, so callers can add entries straight away,
            // while the three version strings stay null until set.
            Apps = new List<PBBApp>();
            License = new List<string>();
            FirmwareVersion = null;
            PBBFirmwareVersion = null;
            CodeplugVersion = null;
        }
    }
}
