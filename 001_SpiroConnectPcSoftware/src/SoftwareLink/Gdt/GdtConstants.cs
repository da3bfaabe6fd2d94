/*
 * Holds the field identifiers and fixed values used when writing GDT records. These are four-digit
 * field codes for record headers, sender and software details, patient data, examination and test
 * results, and attached files, plus date and time formats, gender values and sender values. With
 * DateFormat, 5 March 1970 is written as "05031970", and with TimeFormat, 14:30:00 is written as
 * "143000".
 */
namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    /// <summary>
    /// Being const, each value is compiled into any assembly that uses it, so changing one requires
    /// rebuilding those assemblies too.
    /// </summary>
    public static class GdtConstants
    {
        // GDT 8000
        public const string SentenceIdCode = "8000";

        // GDT 8100
        public const string SentenceLengthCode = "8100";

        // GDT 8315
        public const string ReceiverGdtCode = "8315";

        // GDT 8316
        public const string SenderGdtCode = "8316";

        // GDT 9206
        public const string SetTypeUsedCode = "9206";

        // GDT 9218
        public const string GdtVersionCode = "9218";

        // GDT 0102
        public const string SoftwareManufacturerNameCode = "0102";

        // GDT 0103
        public const string SoftwareNameCode = "0103";

        // GDT 0132
        public const string SoftwareVersionCode = "0132";

        // GDT 3000
        public const string PatientNumberCode = "3000";

        // GDT 3101
        public const string LastNameCode = "3101";

        // GDT 3102
        public const string FirstNameCode = "3102";

        // GDT 3103
        public const string DateOfBirthCode = "3103";

        // GDT 3110
        public const string GenderCode = "3110";

        // GDT 3622
        public const string HeightCode = "3622";

        // GDT 3623
        public const string WeightCode = "3623";

        // GDT comments
        public const string CommentsEthnicOrigin = "EthnicOrigin";
        /// <summary>
        /// Unlike the numeric codes around them, these three are plain-text labels.
        /// </summary>
        public const string CommentsSmoker = "Smoker";
        public const string CommentsFactor = "Factor";

        // GDT 8402
        public const string DeviceAndMethodCode = "8402";

        //GDT 6200
        public const string ExamDateCode = "6200";

        //GDT 6201
        public const string ExamTimeCode = "6201";

        //GDT 6205
        public const string CurrentDiagnosisCode = "6205";

        //GDT 6226
        public const string SplitLineCode = "6226";

        //GDT 6228
        public const string ResultsCode = "6228";

        //GDT 6221
        public const string ThirdPartyResultsCode = "6221";

        //GDT 6227
        public const string CommentsCode = "6227";

        //GDT 6302
        public const string FileAttributeCode = "6302";

        //GDT 6303
        public const string FileFormatCode = "6303";

        //GDT 6304
        public const string FileDescriptionCode = "6304";

        //GDT 6305
        public const string FilePathCode = "6305";

        //GDT 8432
        public const string TestDateCode = "8432";

        //GDT 8439
        public const string TestTimeCode = "8439";

        //GDT 8410
        public const string TestResultIdCode = "8410";

        //GDT 8411
        public const string TestResultNameCode = "8411";

        //GDT 8420
        public const string TestResultValueCode = "8420";

        //GDT 8421
        public const string TestResultUnitsCode = "8421";

        //GDT 8460
        public const string TestStandardValueCode = "8460";

        //GDT 8461
        public const string TestStandardLowerValueCode = "8461";

        //GDT 8462
        public const string TestStandardUpperValueCode = "8462";

        public const string TestTypeLungFunctionGeneral = "LUFU00";

        // date is formatted at: ddMMyyyy
        public const string DateFormat = "ddMMyyyy";

        // time is formatted at: HHmmss
        public const string TimeFormat = "HHmmss";

        /// <summary>
        /// Gender is written as a single-digit string, "1" or "2", rather than as a name.
        /// </summary>
        public const string GenderMale = "1";
        public const string GenderFemale = "2";

        public const string SequenceIdValue = "6310";

        public const string SenderGdtValue = "MCSLSDMA";
        /// <summary>
        /// Kept as text so the leading zero and the two-digit parts are written exactly as given.
        /// </summary>
        public const string GdtVersionValue = "02.10";
        public const string SoftwareManufacturerNameValue = "Example Medical Devices Ltd";
        public const string SoftwareVersionValue = "";
    }
}
