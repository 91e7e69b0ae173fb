/*
 * Marks a field, such as an IACommonErrorCode member, as retriable or not for
 * IACommonException.IsError. At most one is allowed per field, and it defaults to Retriable false.
 */
using System;

namespace IACustomException
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class IAErrorCodeAttributes : Attribute
    {
        public IAErrorCodeAttributes()
        {
            Retriable = false;
        }
        public IAErrorCodeAttributes(bool retriable)
        {
            Retriable = retriable;
        }
        public bool Retriable
        {
            get;
            set;
        }
    }
}
