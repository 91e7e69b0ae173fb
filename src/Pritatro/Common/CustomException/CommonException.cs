/*
 * Defines an exception that carries a CommonErrorCode and optional CommonExceptionData, and keeps
 * both through serialization. Static helpers use reflection to read attributes placed on
 * CommonErrorCode enum fields. IsError reads ErrorCodeAttributes, while the two fatal checks read
 * DBMigrationErrorAttribute or BatchOperationErrorAttribute. CommonExceptionData pairs a code with
 * string parameters.
 */
using System;
using System.Runtime.Serialization;
using System.Reflection;
using System.Diagnostics.CodeAnalysis;

namespace Pritatro.Common.CustomException
{
    [Serializable]
    public sealed class CommonException : Exception, ISerializable
    {
        private CommonErrorCode errorCode;
        private CommonExceptionData commonExceptionData;

        public CommonErrorCode ErrorCode
        {
            get
            {
                return errorCode;
            }
        }

        public CommonExceptionData CommonExceptionData 
        { 
            get 
            {
                return commonExceptionData;
            }    
        }

        private CommonException(SerializationInfo info,
                                StreamingContext context)
            : base(info, context)
        {
            // The key names must match those written in GetObjectData exactly, or GetValue throws
            // a SerializationException when the exception is deserialized.
            this.errorCode = (CommonErrorCode)info.GetValue("ErrorID1", typeof(CommonErrorCode));
            this.commonExceptionData = (CommonExceptionData)info.GetValue("ExceptionData", typeof(CommonExceptionData));

        }

        /// <summary>
        /// The wrapped exception must be non-null, because its Message is read in the base call
        /// before this body runs.
        /// </summary>
        public CommonException(CommonErrorCode errorID, Exception systemException)
            : base(systemException.Message,systemException)
        {
            this.errorCode = errorID;
        }

        /// <summary>
        /// The message is the enum member's name, or its number if the value has no named member.
        /// </summary>
        public CommonException(CommonErrorCode errorID)
            : base(errorID.ToString())
        {
            this.errorCode = errorID;
        }
        
        /// <summary>
        /// The data object must be non-null. Its code becomes both the message text and ErrorCode.
        /// </summary>
        public CommonException(CommonExceptionData commonExceptionData)
            : base(commonExceptionData.ErrorCode.ToString())
        {
            this.errorCode = commonExceptionData.ErrorCode;
            this.commonExceptionData = commonExceptionData;
        }

        /// <summary>
        /// Writes the two custom fields under the keys the private constructor reads, then lets the
        /// base add the standard exception state.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            info.AddValue("ErrorID1", errorCode);
            info.AddValue("ExceptionData", commonExceptionData);

            base.GetObjectData(info, context);
        }

        /// <summary>
        /// errorCode keeps the enum's default zero value here, and the parameterless constructor
        /// does the same.
        /// </summary>
        public CommonException(string message, Exception ex)
            : base(message, ex)
        {
        }
        public CommonException()
        {
        }
        public CommonException(string message)
            : base(message)
        {
            errorCode = CommonErrorCode.GenericError;
        }
        public CommonException(CommonErrorCode errorID, 
                               string message) 
                : base (message)
        {
            this.errorCode = errorID;
        }
        public CommonException(CommonErrorCode errorID, 
                                string message, 
                                Exception ex) : base(message, ex)
        {
            this.errorCode = errorID;
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Reviewed this code... its not too complex. Its more about the API shape.")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Fine to use other classes.")]
        public static bool IsError(CommonErrorCode errorCode)
        {
            // Starts as true, so a code counts as an error unless its field is marked retriable.
            bool isError = true;
            Type type = typeof(CommonErrorCode);

            string memInfo = type.GetEnumName(errorCode);
            MemberInfo[] memInfoArr = type.GetMember(memInfo);
            try
            {
                foreach (MemberInfo memberInfo in memInfoArr)
                {
                    // Typed GetCustomAttributes returns an array of the requested attribute type,
                    // so the cast holds. When no attribute is present, the array is empty and the
                    // inner loop does nothing.
                    ErrorCodeAttributes[] attrs = (ErrorCodeAttributes[]) memberInfo.GetCustomAttributes(typeof(ErrorCodeAttributes), false);

                    if (attrs == null)
                    {
                        break;
                    }

                    // Any attribute with Retriable true flips the result to false. Since
                    // AllowMultiple is false, there is at most one attribute per field.
                    foreach (ErrorCodeAttributes attr in attrs)
                    {
                        if (attr.Retriable)
                        {
                            isError = false;
                        }
                    }
                }
            }
#pragma warning disable 168
            catch (Exception ex)
#pragma warning restore 168
            {

            }

            // For example, a field tagged ErrorCodeAttributes(true) gives false, while an untagged
            // field or ErrorCodeAttributes() gives true.
            return isError;
        }

        /// <summary>
        /// Looks up the enum field by name and returns IsFatal from its first
        /// DBMigrationErrorAttribute. For example, an undefined value stringifies to digits,
        /// matches no member, and yields false.
        /// </summary>
        public static bool IsDBMigrationFatalError(CommonErrorCode errorCode)
        {
            Type type = typeof(CommonErrorCode);
            MemberInfo[] memInfos = type.GetMember(errorCode.ToString());
            if(memInfos != null && memInfos.Length > 0 )
            {
                object[] attrs = memInfos[0].GetCustomAttributes(typeof(DBMigrationErrorAttribute),false);
                if(attrs != null && attrs.Length > 0)
                {
                    return ((DBMigrationErrorAttribute)attrs[0]).IsFatal;
                }
            }
            return false;
           
        }

        /// <summary>
        /// Same lookup as IsDBMigrationFatalError but reads BatchOperationErrorAttribute. A missing
        /// field or attribute means not fatal.
        /// </summary>
        public static bool IsBatchOpJobFatalError(CommonErrorCode errorCode)
        {
            Type type = typeof(CommonErrorCode);
            MemberInfo[] memInfos = type.GetMember(errorCode.ToString());
            if(memInfos != null && memInfos.Length > 0 )
            {
                object[] attrs = memInfos[0].GetCustomAttributes(typeof(BatchOperationErrorAttribute),false);
                if(attrs != null && attrs.Length > 0)
                {
                    return ((BatchOperationErrorAttribute)attrs[0]).IsFatal;
                }
            }
            return false;    
        }

    }//end of class

    /// <summary>
    /// Marks an enum field as fatal or not for IsDBMigrationFatalError. Without AttributeUsage, it
    /// may be applied to any target, once.
    /// </summary>
    [Serializable]
    public sealed class DBMigrationErrorAttribute : Attribute
    {
        public DBMigrationErrorAttribute(bool isFatal)
        {
            this.IsFatal = isFatal;
        }

        [DataMember]
        public bool IsFatal { get; set; }
 
    }

    [Serializable]
    public sealed class BatchOperationErrorAttribute : Attribute
    {
        /// <summary>
        /// The default false makes a bare BatchOperationError tag behave like no tag at all in
        /// IsBatchOpJobFatalError.
        /// </summary>
        public BatchOperationErrorAttribute(bool isFatal = false)
        {
            this.IsFatal = isFatal;
        }

        [DataMember]
        public bool IsFatal { get; set; }
 
    }

    /// <summary>
    /// Marked both DataContract and Serializable, so it works with either serializer.
    /// CommonException stores it in its serialization info, which requires it to be serializable.
    /// </summary>
    [DataContract]
    [Serializable]
    public class CommonExceptionData
    {
        public CommonExceptionData(CommonErrorCode errorCode, 
                                    string[] parameters)
        {
            this.ErrorCode = errorCode;
            this.Paramters = parameters;
        }

        /// <summary>
        /// Paramters stays null with this constructor.
        /// </summary>
        public CommonExceptionData(CommonErrorCode errorCode)
        {
            this.ErrorCode = errorCode;
        }

        [DataMember] 
        public CommonErrorCode ErrorCode { get; set; }

        [DataMember] 
        public string[] Paramters { get; set; }
    }

    /// <summary>
    /// Allowed only on fields, once each. IsError reads it from CommonErrorCode members.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class ErrorCodeAttributes : Attribute
    {
        public ErrorCodeAttributes()
        {
            this.Retriable = false;            
        }

        public ErrorCodeAttributes(bool retriable)
        {
            this.Retriable = retriable;
        }

        /// <summary>
        /// True makes IsError report the code as not an error.
        /// </summary>
        public bool Retriable { get; set; }
    }
}
