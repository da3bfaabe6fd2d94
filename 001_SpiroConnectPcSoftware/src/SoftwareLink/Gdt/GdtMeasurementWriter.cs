/*
 * Writes one display measurement as a fixed group of GDT lines: ID, name, value, units and, at
 * stage 0 only, the normal value. The ID and the name are both built from the measurement name,
 * with a post marker added for any stage above 0.
 */
using SpiroConnect.Results;
using System.Collections.Generic;
using LorveTor.Business;
using LorveTor.Business.Spirometry;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Business.Spirometry.Reproducibility;
using LorveTor.Common;

namespace SpiroConnectPcSoftware.SoftwareLink.Gdt
{
    public class GdtMeasurementWriter : GdtLineCollectionWriter
    {
        public GdtMeasurementWriter(ICollection<GdtLine> gdtLineCollection) : base(gdtLineCollection) { }

        /// <summary>
        /// Value, units and normal value are copied from the DisplayMeasurement as they are, with
        /// no formatting in this method.
        /// </summary>
        public void Write(DisplayMeasurement displayMeasurement, uint stage)
        {
            // Result ID
            WriteLine(new GdtLine("8410", GetResultId(displayMeasurement, stage)));

            // Result Name
            WriteLine(new GdtLine("8411", GetResultName(displayMeasurement, stage)));

            // Result Value
            WriteLine(new GdtLine("8420", displayMeasurement.Value));

            // Units Name
            WriteLine(new GdtLine("8421", displayMeasurement.Units));

            // This only appears in pre-bronch measurements
            if (stage == 0)
            {
                WriteLine(new GdtLine("8460", displayMeasurement.NormalValue));
            }
        }

        /// <summary>
        /// Every stage above 0 gets the same suffix. A measurement named N gives N at stage 0, and
        /// N_Post at stage 1 and at stage 2 alike, so those two stages produce equal IDs.
        /// </summary>
        protected string GetResultId(DisplayMeasurement displayMeasurement, uint stage)
        {
            string postAddition = "";

            if (stage > 0)
            {
                postAddition = "_Post";
            }

            return displayMeasurement.Name + postAddition;
        }

        /// <summary>
        /// Follows the same rule as GetResultId but with a readable suffix: N at stage 0, and N:
        /// Post at any higher stage.
        /// </summary>
        protected string GetResultName(DisplayMeasurement displayMeasurement, uint stage)
        {
            string postAddition = "";

            if (stage > 0)
            {
                postAddition = ": Post";
            }

            return (displayMeasurement.Name + postAddition);
        }
    }
}
