/*
 * Defines the exception type used by the security code, together with static helpers for its
 * error-code convention. In that convention an exception's Source holds a numeric error ID, then
 * CSecureConstants.PIPE, then the original source text. The four-argument constructor builds that
 * prefix, and CheckErrorIDExsists and GetErrorID detect and read it. RemoveErrorID strips it, and
 * Rethrow wraps any exception in a CSecureException that keeps the tagged Source and its parsed
 * ErrorID. The custom fields survive serialization because GetObjectData and the serialization
 * constructor use the same key names.
 */
using System;
using System.Collections;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using System.ComponentModel;

namespace Pritatro.Common.Communication.TetraSecurity
{
    /// <summary>
    /// This is the custom exception class extended from Exception class.     
    /// </summary>
    [Serializable]
    public class CSecureException : Exception
    {
        private const string CLASS_NAME = "custom_exception.CCustomException";
        #region Member Variables
        /// <summary>
        /// Custom state kept apart from the base Exception members. Every field here is written in
        /// GetObjectData and read back under the same key in the serialization constructor, so a
        /// new field needs an entry on both sides.
        /// </summary>
        private uint errorID;
        private string message;
        private string stackTrace;
        private string source;
        private string serialNo;
        private uint pBarUpdates;

        private ArrayList alExceptions;

        [Bindable(true), DefaultValue(0), Category("Customization"),
   Description("Specifies the Error ID for the exception.")]
        public uint ErrorID
        {
            get { return errorID; }
            set { errorID = value; }
        }
        [Bindable(true), Category("Customization"),
            Description("Specifies the Exceptions.")]
        public ArrayList ExceptionList
        {
            get { return alExceptions; }
            set { alExceptions = value; }

        }
        [Bindable(true), DefaultValue(0), Category("Customization"),
Description("Specifies the count of updates done before the exception.")]
        public uint pBarCount
        {
            get { return pBarUpdates; }
            set { pBarUpdates = value; }
        }
        [Bindable(true), DefaultValue(""), Category("Customization"),
         Description("Specifies the Message for the exception.")]
        public string serialNumber
        {
            get { return serialNo; }
            set { serialNo = value; }
        }

        /// <summary>
        /// exMessage, exStackTrace and exSource return only the custom fields. They do not read the
        /// base Message, StackTrace or Source.
        /// </summary>
        [Bindable(true), DefaultValue(""), Category("Customization"),
         Description("Specifies the Message for the exception.")]
        public new string exMessage
        {
            get { return message; }
            set { message = value; }
        }
        [Bindable(true), DefaultValue(""), Category("Customization"),
         Description("Specifies the StackTrace for the exception.")]
        public new string exStackTrace
        {
            get { return stackTrace; }
            set { stackTrace = value; }
        }
        [Bindable(true), DefaultValue(""), Category("Customization"),
        Description("Specifies the Source for the exception.")]
        public new string exSource
        {
            get { return source; }
            set { source = value; }
        }
        #endregion
        #region Constructors
        /// <summary>
        /// This method creates an empty exception.
        /// </summary>
        public CSecureException()
            : base()
        {
            this.errorID = 0;
            this.message = string.Empty;
            this.stackTrace = string.Empty;
            this.source = string.Empty;
            // Each public constructor creates an empty list, so ExceptionList starts non-null.
            this.alExceptions = new ArrayList();
        }
        /// <summary>
        /// This method creates an Exception object with the specified
        /// message.
        /// </summary>
        /// <param name="message">This is the error message.</param>
        public CSecureException(string message)
            : base(message)
        {
            this.errorID = 0;
            this.stackTrace = string.Empty;
            this.source = string.Empty;
            this.alExceptions = new ArrayList();
            this.message = message;
        }

        public CSecureException(string message, Exception innerException)
            : base(message, innerException)
        {
            this.errorID = 0;
            this.stackTrace = string.Empty;
            this.source = string.Empty;
            this.alExceptions = new ArrayList();
            this.message = message;
        }
        /// <summary>
        /// Besides storing the parts, this sets the base Source to uErrorId, then PIPE, then
        /// _source; that is the prefix GetErrorID, RemoveErrorID and CheckErrorIDExsists look for.
        /// The base Message stays at its default because base() gets no message.
        /// </summary>
        public CSecureException(uint uErrorId, string _source, string _message,
            string trace)
            : base()
        {
            this.errorID = uErrorId;
            this.source = _source;
            this.message = _message;
            this.stackTrace = trace;
            this.alExceptions = new ArrayList();
            this.Source = uErrorId + CSecureConstants.PIPE + _source;
        }

        [SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors",
            Justification = "SkipValidation")]
        protected CSecureException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            // Each value is read under the key GetObjectData wrote; a missing key makes the
            // SerializationInfo getter throw.
            this.errorID = info.GetUInt32("ErrorID");
            this.message = info.GetString("ExMessage");
            this.stackTrace = info.GetString("ExStackTrace");
            this.source = info.GetString("ExSource");
            this.serialNo = info.GetString("SerialNumber");
            this.pBarUpdates = info.GetUInt32("PBarCount");
            this.alExceptions = (ArrayList)info.GetValue("ExceptionList", typeof(ArrayList));
        }
        #endregion
        #region Public Methods
        /// <summary>
        /// Splits ex.Source at the first PIPE, changing the exception in place: the part before
        /// goes to s and the rest becomes the new Source. For example, a Source of 12|Reader gives
        /// s = 12 and Source = Reader. With no PIPE, s becomes the CSECURE_EXCEPTION_ERROR value as
        /// text and Source is kept. With a null Source, s is left as passed.
        /// </summary>
        public static void RemoveErrorID(Exception ex, ref string s)
        {
            if (ex.Source != null)
            {
                string ss = ex.Source;
                int pos = ss.IndexOf(CSecureConstants.PIPE, 0, StringComparison.Ordinal);

                if (pos != -1)
                {
                    s = ss.Substring(0, pos);
                    ss = ss.Substring(pos + 1, ss.Length - (pos + 1));
                    ex.Source = ss;
                }
                else
                {
                    int icode = (Int32)CSecureExceptionHRESULT.CSECURE_EXCEPTION_ERROR;
                    s = icode.ToString();
                }
            }
        }


        /// <summary>
        /// Returns true only when Source is non-null and contains PIPE. Catch blocks use this so
        /// they add an error ID prefix only once.
        /// </summary>
        public static bool CheckErrorIDExsists(Exception ex)
        {
            if (ex.Source != null)
            {
                string ss = ex.Source;
                int pos = ss.IndexOf(CSecureConstants.PIPE, 0, StringComparison.Ordinal);

                if (pos != -1)
                {
                    return true;
                }

            }
            return false;


        }



        //Parses the message given to us, and splits it up...
        public static void ParseException(Exception ex, ref uint uError, ref string sSource,
            ref string sMessage, ref string sStackTrace)
        {
            // When the full type name equals CLASS_NAME, the stored message is cut at each PIPE.
            // Only text followed by a PIPE becomes a piece, so 3|Src|Msg|Trace| gives four pieces,
            // while the same text without the last PIPE gives three. With fewer than four pieces,
            // every ref argument keeps the value the caller passed.
            if (ex.GetType().FullName.Equals(CLASS_NAME))
            {
                CSecureException cex = (CSecureException)ex;
                String str = cex.message;
                ArrayList s = new ArrayList();

                while (str.Length > 0)
                {
                    int i = str.IndexOf(CSecureConstants.PIPE, 0, StringComparison.Ordinal);
                    if (i == -1)
                        break;
                    s.Add(str.Substring(0, i));
                    str = str.Substring(i + 1, str.Length - (i + 1));
                }
                if (s.Count >= 4)
                {
                    uError = Convert.ToUInt32(s[0]);
                    sSource = s[1].ToString();
                    sMessage = s[2].ToString();
                    sStackTrace = s[3].ToString();
                }
            }
            else
            {
                // For any other exception, the error ID comes from the Source prefix and falls
                // back to CSECURE_EXCEPTION_ERROR. RemoveErrorID also strips that prefix from
                // ex.Source before it is copied to sSource, and Convert.ToUInt32 throws if the
                // prefix is not a number.
                string s = ((Int32)CSecureExceptionHRESULT.CSECURE_EXCEPTION_ERROR).ToString();
                RemoveErrorID(ex, ref s);
                uError = Convert.ToUInt32(s);
                sSource = ex.Source;
                sMessage = ex.Message;
                sStackTrace = string.Empty;
                ArrayList arrTrace = new ArrayList();
                // Collects the stack trace of ex and then of each inner exception, outermost
                // first. The next loop appends them innermost first, each after a newline, and
                // ends with one more newline.
                for (Exception objEx = ex; objEx != null; objEx = objEx.InnerException)
                {
                    arrTrace.Add(objEx.StackTrace);
                }
                int ictr = arrTrace.Count;
                //The trace should be in the reverse..
                for (int i = ictr - 1; i >= 0; i--)
                {
                    sStackTrace = sStackTrace + System.Environment.NewLine;
                    sStackTrace = sStackTrace + ((string)arrTrace[i]);
                }
                sStackTrace = sStackTrace + System.Environment.NewLine;

            }

        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// Enum ToString gives the member name, or the number as text when CSecureExceptionHRESULT
        /// has no member with that value.
        /// </summary>
        public static string MapErrorIdToString(int ErrorID)
        {
            return ((CSecureExceptionHRESULT)ErrorID).ToString();
        }

        #endregion
        #region Static Methods

        /// <summary>
        /// Returns the number before the first PIPE in Source, or 0 when Source is null or has no
        /// PIPE. A non-numeric prefix makes Convert.ToUInt32 throw.
        /// </summary>
        public static uint GetErrorID(Exception ex)
        {
            if (ex.Source != null)
            {
                string ss = ex.Source;
                int pos = ss.IndexOf(CSecureConstants.PIPE, 0, StringComparison.Ordinal);
                if (pos != -1)
                {
                    return Convert.ToUInt32(ss.Substring(0, pos));
                }
                return 0;
            }
            else
            {
                return 0;
            }
        }

        //Rethrow 
        //This method rethrows a custom exception which is caught
        public static void Rethrow(Exception ex)
        {
            // Wraps ex as the inner exception and copies its Source, so the ID prefix added by the
            // caller's catch block survives and is also parsed into ErrorID. This method always
            // throws.
            CSecureException csecex = new CSecureException(ex.Message, ex);
            csecex.Source = ex.Source;
            csecex.ErrorID = GetErrorID(ex);
            throw (csecex);
        }
        public static bool IsInternalID(uint ErrorID)
        {
            // True for any ID at or above CSECURE_INTERNAL_ID_START.
            if (ErrorID >= ((uint)CSecureExceptionHRESULT.CSECURE_INTERNAL_ID_START))
            {
                return true;
            }
            else
            {
                return false;

            }
        }
        #endregion
        #region ISerializable Implementation




        /// <summary>
        /// Calls the base first so the standard Exception data is stored, then adds each custom
        /// field under the key the serialization constructor reads.
        /// </summary>
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            //Call the base class method
            base.GetObjectData(info, context);
            info.AddValue("ErrorID", errorID);
            info.AddValue("ExMessage", message);
            info.AddValue("ExStackTrace", stackTrace);
            info.AddValue("ExSource", source);
            info.AddValue("SerialNumber", serialNo);
            info.AddValue("PBarCount", pBarUpdates);
            info.AddValue("ExceptionList", alExceptions);
        }
        #endregion
    }

}   
