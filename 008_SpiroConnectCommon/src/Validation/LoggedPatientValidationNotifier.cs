using LorveTor.Business;
using LorveTor.Common;

namespace SpiroConnect.Common.Validation
{
    /// <summary>
    /// Keeps only the most recent failure message, because each call overwrites
    /// FailureReasonMessage.
    /// </summary>
    public class LoggedPatientValidationNotifier : IPatientValidationNotifier
    {
        private readonly IResourceProvider _resourceProvider;

        public string FailureReasonMessage { get; private set; }

        public LoggedPatientValidationNotifier(IResourceProvider resourceProvider)
        {
            _resourceProvider = resourceProvider;
        }

        /// <summary>
        /// Called when the length of a field does not fall with the specified range.
        /// </summary>
        public void FieldLengthOutOfRange(string name, string value, int minLength, int maxLength)
        {
            string fieldName = _resourceProvider.GetString(name);
            // When the field has no localised label, the raw field name is shown instead of the
            // missing-string token.
            if (fieldName == _resourceProvider.MissingStringToken)
                fieldName = name;

            // The resource string takes three placeholders: field label, minimum length and
            // maximum length.
            string result = string.Format(_resourceProvider.GetString("FieldLengthOutOfRange"),
                                          fieldName, minLength, maxLength);

            FailureReasonMessage = result;
        }

        /// <summary>
        /// Called when the value of a field does not fall with the specified range.
        /// </summary>
        public void FieldValueOutOfRange(string name, object value, string range)
        {
            string fieldName = _resourceProvider.GetString(name);
            if (fieldName == _resourceProvider.MissingStringToken)
                fieldName = name;

            // The range arrives already formatted by the validator, so this message takes only the
            // label and the range text.
            string result = string.Format(_resourceProvider.GetString("FieldOutOfRange"),
                                          fieldName, range);

            FailureReasonMessage = result;
        }

        /// <summary>
        /// Called when a field value is missing.
        /// </summary>
        public void FieldValueIsMissing(string name)
        {
            string fieldName = _resourceProvider.GetString(name);
            if (fieldName == _resourceProvider.MissingStringToken)
                fieldName = name;

            string result = string.Format(_resourceProvider.GetString("FieldMissing"), fieldName);

            FailureReasonMessage = result;
        }

        /// <summary>
        /// Called when a field value is invalid.
        /// </summary>
        public void FieldValueIsInvalid(string name)
        {
            string fieldName = _resourceProvider.GetString(name);
            if (fieldName == _resourceProvider.MissingStringToken)
                fieldName = name;

            string result = string.Format(_resourceProvider.GetString("FieldInvalid"), fieldName);

            FailureReasonMessage = result;
        }
    }
}
