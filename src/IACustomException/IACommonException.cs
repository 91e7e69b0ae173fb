/*
 * Wraps failures in an exception that carries an IACommonErrorCode and, optionally, an
 * IACommonExceptionData. Binary serialization keeps only the code, under the key ErrorID1, so the
 * data object is lost on a round trip. IsError classifies a code by reading IAErrorCodeAttributes
 * from its enum field through reflection.
 */
using System;
using System.Runtime.Serialization;

namespace IACustomException
{
    [Serializable]
    public sealed class IACommonException : Exception, ISerializable
    {
        IACommonErrorCode errorCode;
        IACommonExceptionData commonExceptionData;

        public IACommonErrorCode ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        public IACommonExceptionData CommonExceptionData
        {
            get
            {
                return commonExceptionData;
            }
        }

        /// <summary>
        /// This deserialization constructor must read the same ErrorID1 key that GetObjectData
        /// writes, and it leaves commonExceptionData null.
        /// </summary>
        IACommonException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            this.errorCode = (IACommonErrorCode)info.GetValue("ErrorID1", typeof(IACommonErrorCode));
        }

        /// <summary>
        /// Copies the wrapped exception's message, so a null systemException throws
        /// NullReferenceException here.
        /// </summary>
        public IACommonException(IACommonErrorCode errorID, System.Exception systemException)
            : base(systemException.Message, systemException)
        {
            this.errorCode = errorID;
        }
        public IACommonException(IACommonErrorCode errorID)
            : base(errorID.ToString())
        {
            this.errorCode = errorID;
        }

        /// <summary>
        /// The message becomes the code's name, for example "SSL_InvalidIP", and a null argument
        /// throws NullReferenceException.
        /// </summary>
        public IACommonException(IACommonExceptionData commonExceptionData) : base (commonExceptionData.ErrorCode.ToString())
        {
            this.errorCode = commonExceptionData.ErrorCode;
            this.commonExceptionData = commonExceptionData;
        }
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ErrorID1", errorCode);
            base.GetObjectData(info, context);
        }
        /// <summary>
        /// Leaves ErrorCode at its default of 0, which names no member; the parameterless
        /// constructor below does the same.
        /// </summary>
        public IACommonException(String message, Exception ex)
            : base(message, ex)
        {
        }
        public IACommonException()
        {
        }
        public IACommonException(string message) : base(message)
        {
            this.errorCode = IACommonErrorCode.GenericError;
        }

        public IACommonException(IACommonErrorCode errorID, string message)
            : base(message)
        {
            this.errorCode = errorID;
        }

        public IACommonException(IACommonErrorCode errorID, string message, Exception ex)
            : base(message, ex)
        {
            this.errorCode = errorID;
        }

        /// <summary>
        /// Finds the enum field named by the code and returns false only when that field carries
        /// IAErrorCodeAttributes with Retriable true. With no attribute, or with Retriable false,
        /// it returns true.
        /// </summary>
        public static bool IsError(IACommonErrorCode errorCode)
        {
            bool retriable = true;

            Type type = typeof(IACommonErrorCode);

            // A number with no member, for example (IACommonErrorCode)5, yields a null name, and
            // GetMember then throws ArgumentNullException before the try is reached.
            string errorCodeName = type.GetEnumName(errorCode);

            System.Reflection.MemberInfo[] errorCodeInfo = type.GetMember(errorCodeName);

            try
            {
                foreach (System.Reflection.MemberInfo errorInfo in errorCodeInfo)
                {
                    IAErrorCodeAttributes[] errorCodeAttributes = (IAErrorCodeAttributes[])errorInfo.GetCustomAttributes(typeof(IAErrorCodeAttributes), false);

                    // GetCustomAttributes returns an empty array rather than null when none is
                    // present, so the inner loop runs zero times and the break leads to the final
                    // true.
                    if (errorCodeAttributes == null)
                    {
                        break;
                    }
                    else
                    {
                        foreach (IAErrorCodeAttributes errorAttribute in errorCodeAttributes)
                        {
                            if (errorAttribute.Retriable == false)
                            {
                                return retriable;
                            }
                            else
                            {
                                retriable = false;
                                return retriable;
                            }
                        }
                        break;
                    }
                }
            }
            catch { }
            return retriable;
        }
    }
}
