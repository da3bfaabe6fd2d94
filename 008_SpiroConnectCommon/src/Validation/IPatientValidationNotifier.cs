using System.Linq;

namespace SpiroConnect.Common.Validation
{
    /// <summary>
    /// Interface to encapsulate the call backs when a patient is being validated.
    /// Used so that simple calls can be made from the validater without
    /// introducing a dependency to say UserMessages in Spiro Connect.Common
    /// </summary>
    public interface IPatientValidationNotifier
    {
        /// <summary>
        /// A field is too long for the database.
        /// </summary>
        /// <param name="fieldName">The name of the field</param>
        /// <param name="fieldValue">The value of the field</param>
		/// <param name="fieldMaxLength">The maximum length of the field</param>
        void FieldLengthOutOfRange(string fieldName, string fieldValue, int fieldMinLength, int fieldMaxLength);

        /// <summary>
        /// A field is out of range.
        /// </summary>
        /// <param name="fieldName">The name of the field</param>
        /// <param name="fieldValue">The value of the field</param>
		/// <param name="fieldRange">The range for the field</param>
        void FieldValueOutOfRange(string fieldName, object fieldValue, string fieldRange);

        /// <summary>
        /// A field is missing.
        /// </summary>
		/// <param name="fieldName">The name of the field</param>
		void FieldValueIsMissing(string fieldName);

		/// <summary>
		/// A field is invalid
		/// </summary>
		/// <param name="fieldName">The name of the field</param>
		void FieldValueIsInvalid(string fieldName);

		/// <summary>
		/// A message summarising why validation failed, read after the callbacks above have been
		/// made.
		/// </summary>
		string FailureReasonMessage { get; }
    }
}
