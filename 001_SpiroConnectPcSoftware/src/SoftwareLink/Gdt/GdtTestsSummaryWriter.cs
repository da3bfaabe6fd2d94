/*
 * Formats spirometry measurements as fixed-width text lines for a GDT summary. The abstract writer
 * passes its line collection to GdtLineCollectionWriter. GetMeasurementLine picks the text for
 * each field from the base and first post measurements and hands it to GetTableLine. GetTableLine
 * pads the fields into columns of fixed width.
 */
#region

using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.Display;
using LorveTor.Common;
using SpiroConnect.Common.Settings;
using SpiroConnect.Results;

#endregion

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    #region



    #endregion

    public abstract class GdtTestsSummaryWriter : GdtLineCollectionWriter
    {
        #region Constructors

        /// <summary>
        /// Protected because the class is abstract; the collection is only handed on to the base
        /// writer.
        /// </summary>
        protected
            GdtTestsSummaryWriter(ICollection<GdtLine> gdtLineCollection)
            : base(gdtLineCollection)
        {
        }

        #endregion

        #region Methods

        #region Public methods

        /// <summary>
        /// The name, units, predicted value, value and percent-predicted fields come from the base
        /// measurement. If there is no base measurement they come from the first post measurement,
        /// and if both are null they become "-". The post value and percent change come only from
        /// the first post measurement. For example, with no base but a post measurement, the post
        /// value appears in both the base and post columns.
        /// </summary>
        public string GetMeasurementLine(SpirometryParameter param, DisplayMeasurement baseDisplayMeasurement, DisplayMeasurement post1DisplayMeasurement)
        {
            string paramName = (baseDisplayMeasurement == null ? (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.Name) : baseDisplayMeasurement.Name);
            string paramUnits = (baseDisplayMeasurement == null ? (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.Units) : baseDisplayMeasurement.Units);
            string paramPred = (baseDisplayMeasurement == null ? (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.NormalValue) : baseDisplayMeasurement.NormalValue);
            string paramValue = (baseDisplayMeasurement == null ? (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.Value) : baseDisplayMeasurement.Value);
            string percentPredValue = (baseDisplayMeasurement == null ? (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.PercentOfNormal) : baseDisplayMeasurement.PercentOfNormal);
            string postValue = (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.Value);
            string percentChangeValue = (post1DisplayMeasurement == null ? "-" : post1DisplayMeasurement.PercentChangeFromBaseStageBest);
            return GetTableLine(paramName, paramUnits, paramPred, paramValue, percentPredValue, postValue, percentChangeValue);
        }

        /// <summary>
        /// Measurement line for gdt
        /// </summary>
        public string GetTableLine(string param, string units, string pred, string baseValue, string percentPred, string postValue, string percentChg)
        {
            // The parameter name is left-aligned in 12 characters and the other six fields are
            // right-aligned in 6 each. For example, "L" becomes five spaces followed by "L".
            // Longer text is not cut off, so it pushes the later fields to the right.
            return string.Format("{0,-12}{1,6}{2,6}{3,6}{4,6}{5,6}{6,6}", param, units, pred, baseValue, percentPred, postValue, percentChg);
        }

        #endregion

        #endregion
    }
}
