namespace Constants
{
    ///====================================================
    /// CLASS BUILD:
    ///     this Class contains the currently active build
    ///     information.
    ///=====================================================
    public class build
    {
        public const string GUIBLD =  "2671";
        public const string MVSBLD =  "2671";

        public const string ASI_MAJOR = "9";
        public const string ASI_MINOR = "10";
        public const string SHIP_YR =   "2026";
        public const string SHIP_MO =   "11";
        public const string SHIP_DAY =  "12";

        /// <summary>
        /// Resolves to "Version 9.10" at compile time.
        /// </summary>
        public const string VERS_STRING = "Version " + ASI_MAJOR + "."  + ASI_MINOR;
        
        //  the document version (Help File version).
        public const string DOC_VERSION = "900";

        /// <summary>
        /// The trailing null character is part of the constant, so callers receive it in the
        /// string.
        /// </summary>
        public const string ASI_COPYRIGHT = "Copyright 2026 Seldavio Software Inc., all rights reserved" + "\0";
        public const string ASI_HEADOFFICE = "Website: www.SeldavioSoftware.example";
        /// <summary>
        /// Also carries a trailing null character, unlike ASI_COMPANY.
        /// </summary>
        public const string ASI_PRODNAME  = "Seldavio Analyzer" + "\0";
        public const string ASI_COMPANY = "Seldavio Software Inc.";
        public const string ASI_TRADEMARKS = "Seldavio, ConnectPlus";        
        public const string APLUS = "1";
        //
        //------------------------------------------------------
        //
        //  This is the minimum compatible Base Build between the 
        //  GUI executable and the MVS executable.
        //
        public const string MINIMUM_COMPATIBLE =     "2627";
        /// <summary>
        /// Separate value for the MVS side, currently equal to MINIMUM_COMPATIBLE; both are
        /// strings, so any comparison against a build string depends on how callers compare them.
        /// </summary>
        public const string MVS_MINIMUM_COMPATIBLE = "2627";
    } // end class build
} // end namespace constants
