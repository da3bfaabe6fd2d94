namespace LorveTor.Wpf
{
    /// <summary>
    /// Keys of the entries the program keeps in <c>Application.Current.Properties</c>. The keys are
    /// ints, since the business layer, which this assembly references and so cannot reference
    /// back, reads and writes two of the entries with the literal numbers 104 and 105, and a boxed
    /// enum key would never match an int key.
    /// </summary>
    public static class ApplicationProperty
    {
        /// <summary>
        /// The blow type of the live forced test (0, 1 or 2).
        /// </summary>
        public const int BlowType = 100;

        /// <summary>
        /// The IResourceProvider the converters read, stored by the examination review.
        /// </summary>
        public const int ResourceProvider = 101;

        /// <summary>
        /// The serial number of the unit that made the latest forced test, stored at startup.
        /// </summary>
        public const int UnitSN = 102;

        /// <summary>
        /// The TrendViewModel of the current patient.
        /// </summary>
        public const int TrendViewModel = 103;

        /// <summary>
        /// The cached GLI-2012 lookup data set, read as the literal 104 by the business layer.
        /// </summary>
        public const int GliDataSet = 104;

        /// <summary>
        /// The cached GLI Global lookup data set, read as the literal 105 by the business layer.
        /// </summary>
        public const int GliGlobalDataSet = 105;

        /// <summary>
        /// The LastNormalValueList of the trend.
        /// </summary>
        public const int NormalValueList = 106;
    }
}
