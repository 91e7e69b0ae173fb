using System;

namespace SSLMangrComp
{
    /// <summary>
    /// The report is passed by ref, so a handler can change it.
    /// </summary>
    public delegate void ReportOnError_CallBack(ref ErrorReport errRep);

    /// <summary>
    /// Provide the error details.
    /// ERrror category and additional details.
    /// </summary>
    public sealed class ErrorReporter
    {
        /// <summary>
        /// Error Report.
        /// </summary>
        ErrorReport m_ErrorReport;

        private static readonly ErrorReporter ERInstance = new ErrorReporter();

        private ReportOnError_CallBack ERcb;

        /// <summary>
        ///  Constructor - Private to restrict the instantiation.
        /// </summary>
        private ErrorReporter()
        {
            // Starts at NO_ERROR so SendReportOnError does not fire before an error is set.
            ResetErrorReport();
        }

        /// <summary>
        /// Singleton object
        /// </summary>
        public static ErrorReporter Instance
        {
            get
            {
                return ERInstance;
            }
        }

        /// <summary>
        /// public function to set the error report category
        /// </summary>
        /// <param name="ec"></param>
        public void SetErrorReportCategory(ErrorCategory ec)
        {
            this.m_ErrorReport.ErrCat = (UInt32)ec;
        }

        /// <summary>
        /// Public function to Set Error Information for 
        /// </summary>
        /// <param name="ei"></param>
        public void SetErrorReportId(ErrorID ei)
        {
            this.m_ErrorReport.ErrorID = (UInt32)ei;
        }

        /// <summary>
        /// To Empty Error Report values
        /// </summary>
        public void ResetErrorReport()
        {
            // Leaves the registered callback in place.
            this.m_ErrorReport.ErrCat = (UInt32)ErrorCategory.NO_ERROR;
            this.m_ErrorReport.ErrorID = (UInt32)ErrorID.NO_ERROR;
        }

        public UInt32 ReportCategory
        {
            get { return m_ErrorReport.ErrCat; }
        }
        public UInt32 ReportId
        {
            get { return m_ErrorReport.ErrorID; }
        }

        /// <summary>
        /// A null callback keeps the one registered earlier, so passing null re-sends to the
        /// previous handler. Only an id other than NO_ERROR fires it; a category set without an id
        /// is not reported.
        /// </summary>
        public void SendReportOnError(ReportOnError_CallBack Rcb)
        {
            if (Rcb != null)
            {
                ERcb = Rcb;
            }

            if (m_ErrorReport.ErrorID != (UInt32)ErrorID.NO_ERROR)
            {
                //Report Error to Callback Mechanism
                CallErrorRepCallback(ref m_ErrorReport);
            }
        }

        /// <summary>
        /// to map to the callback
        /// </summary>
        /// <param name="ErrorRep"></param>
        public void CallErrorRepCallback(ref ErrorReport ErrorRep)
        {
            if (ERcb != null)
            {
                // The stored report is passed by ref, so changes the callback makes persist in
                // m_ErrorReport.
                ERcb(ref ErrorRep);
            }
        }
    }
}
