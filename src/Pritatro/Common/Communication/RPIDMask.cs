namespace Pritatro.Common.Communication
{
    /// <summary>
    /// Scheme values for the first byte of an RP ID. The setters write process-wide statics, so a
    /// change is seen by every caller.
    /// </summary>
    public static class RPIDMask
    {
        /// <summary>
        /// 0xE0 keeps the top three bits of a byte; for example 0x3A &amp; 0xE0 = 0x20, which
        /// equals RP_TEI_5_6_MASK.
        /// </summary>
        static byte _RP_ID_SCHEME_MASK = 0xE0;
        static byte _RP_TEI_5_5_MASK = 0x00;
        static byte _RP_TEI_5_6_MASK = 0x20;
        static byte _RP_SERIAL_NUMBER_MASK = 0x40;
        /// <summary>
        /// 0x80 sets only the top bit, so the two bits below it are left free, matching the 1XX in
        /// the Die ID summary.
        /// </summary>
        static byte _RP_DIE_ID_MASK = 0x80;

        ///<summary>
        ///Make sure that the the first two bits in the first byte of the returned buffer are 000. 
        /// This is a sanity check to make sure that the buffer is indeed a valid MR5.5 TEI. 
        ///</summary>
        public static byte RP_ID_SCHEME_MASK
        {
            get { return _RP_ID_SCHEME_MASK; }
            set { _RP_ID_SCHEME_MASK = value; }
        }

        ///<summary>
        ///Make sure that the the first two bits in the first byte of the returned buffer are 000. 
        /// This is a sanity check to make sure that the buffer is indeed a valid MR5.5 TEI.
        ///</summary>
        public static byte RP_TEI_5_5_MASK
        {
            get { return _RP_TEI_5_5_MASK; }
            set { _RP_TEI_5_5_MASK = value; }
        }

        ///<summary>
        ///Make sure that the the first two bits in the first byte of the returned buffer are 001. 
        /// This is a sanity check to make sure that the buffer is indeed a valid MR5.6 TEI 
        ///</summary>
        public static byte RP_TEI_5_6_MASK
        {
            get { return _RP_TEI_5_6_MASK; }
            set { _RP_TEI_5_6_MASK = value; }
        }

        ///<summary>
        ///Make sure that the the first two bits in the first byte of the returned buffer are 010. 
        /// This is a sanity check to make sure that the buffer is indeed a valid Serial Number. 
        ///</summary>
        public static byte RP_SERIAL_NUMBER_MASK
        {
            get { return _RP_SERIAL_NUMBER_MASK; }
            set { _RP_SERIAL_NUMBER_MASK = value; }
        }

        ///<summary>
        ///Make sure that the the first two bits in the first byte of the returned buffer are 1XX. 
        /// This is a sanity check to make sure that the buffer is indeed a valid Die ID. 
        ///</summary>
        public static byte RP_DIE_ID_MASK
        {
            get { return _RP_DIE_ID_MASK; }
            set { _RP_DIE_ID_MASK = value; }
        }
        
    }

    /// <summary>
    /// Reject reason codes; 0x00 means no rejection. Like RPIDMask, the values are mutable statics
    /// shared across the process.
    /// </summary>
    public static class RPRejectReason
    {
        static byte _RP_BAD_BATTERY = 0x01;
        static byte _RP_EMERGENCY = 0x02;
        static byte _RP_NO_REJECTION = 0x00;

        public static byte RP_BAD_BATTERY
        {
            get { return _RP_BAD_BATTERY; }
            set { _RP_BAD_BATTERY = value; }
        }

        public static byte RP_EMERGENCY
        {
           get {  return _RP_EMERGENCY; }
            set { _RP_EMERGENCY = value; }
        }

        public static byte RP_NO_REJECTION
        {
            get { return _RP_NO_REJECTION; }
            set { _RP_NO_REJECTION = value; }
        }
    }
}
