/*
 * Holds an error code plus optional string parameters as a serializable payload that
 * IACommonException can carry.
 */
using System;
using System.Runtime.Serialization;

namespace IACustomException
{
    [Serializable]
    [DataContract]
    public class IACommonExceptionData
    {
        public IACommonExceptionData(IACommonErrorCode errorCode, String[] parameters)
        {
            this.ErrorCode = errorCode;
            this.Paramters = parameters;
        }
        /// <summary>
        /// Leaves Paramters null, so readers must handle a missing parameter array.
        /// </summary>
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
