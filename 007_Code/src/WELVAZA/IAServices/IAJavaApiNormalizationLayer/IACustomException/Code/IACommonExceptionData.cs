using System;
using System.Runtime.Serialization;

namespace IACustomException
{
    [Serializable]
    [DataContract]
    public class IACommonExceptionData
    {
        public IACommonExceptionData(IACommonErrorCode errorCode, String[] Paramters)
        {
            this.ErrorCode = errorCode;
            this.Paramters = Paramters;
        }
        public IACommonExceptionData(IACommonErrorCode errorCode)
        {
            this.ErrorCode = errorCode;
        }

        [DataMember]
        public IACommonErrorCode ErrorCode
        {
            get;
            set;
        }

        [DataMember]
        public string[] Paramters
        {
            get;
            set;
        }

    }
}
