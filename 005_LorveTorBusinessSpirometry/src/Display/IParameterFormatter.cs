using System;

namespace LorveTor.Business.Spirometry.Display
{
    /// <summary>
    /// Interface for formatting and presenting spirometry values.
    /// </summary>
    public interface IParameterFormatter
    {
        /// <summary>
        /// Gets a formatted value of a specific spirometry parameter as a string.
        /// </summary>
        /// <param name="indice">Parameter</param>
        /// <param name="value">Value of the parameter</param>
        /// <param name="formatProvider">Format provider</param>
        /// <returns>Value of the parameter with formatting applied.</returns>
        string GetFormattedValueWithUnits(SpirometryParameter indice, double value, IFormatProvider formatProvider = null);

        /// <summary>
        /// Gets a formatted value of a specific spirometry parameter as a string without units.
        /// </summary>
        /// <param name="indice">Parameter</param>
        /// <param name="value">Value of the parameter</param>
        /// <param name="formatProvider">Format provider</param>
        /// <returns>Value of the parameter with formatting applied but without units.</returns>
        string GetFormattedValue(SpirometryParameter indice, double value, IFormatProvider formatProvider = null);

        /// <summary>
        /// Gets the measurement units for a specific spirometry parameter.
        /// </summary>
        /// <param name="indice">Parameter</param>
        /// <returns>Units of the parameter</returns>
        string GetUnitsString(SpirometryParameter indice);
    }
}
