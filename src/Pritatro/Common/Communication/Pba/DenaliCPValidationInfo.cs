/*
 * Plain serializable record of four identifying strings (serial number, model number, radio uuid
 * and codeplug version) with no behavior of its own.
 */
using System;

namespace Pritatro.Common.Communication.Pba
{
    [Serializable]
    public class DenaliCPValidationInfo
    {
        public string SerialNumber
        {
            get;
            set;
        }

        public string ModelNumber
        {
            get;
            set;
        }

        public string RadioUuid
        {
            get;
            set;
        }

        public string CodeplugVersion
        {
            get;
            set;
        }

        public DenaliCPValidationInfo()
		{
			// All four start null, so any value not yet set reads as null rather than as an empty
			// string.
			SerialNumber = null;
			ModelNumber = null;
			RadioUuid = null;
			CodeplugVersion = null;
		}

    }

}
