/*
 * Defines the JSON body of a report request, which ToPftReport fills from an examination.
 * Newtonsoft.Json writes each property name as its key, so renaming a property changes the wire
 * format unless a JsonProperty attribute pins the key.
 */
using Newtonsoft.Json;

namespace CaldeMex.PFT.Inputs
{
    public class PftReport
    {
        public PftReport()
        {
        }

        public string PID { get; set; }
        public string Date { get; set; }
        /// <summary>
        /// Age, Height, Weight and PackYears are non-nullable, so they are always sent; PackYears
        /// stays 0 unless ToPftReport sets it for a smoker.
        /// </summary>
        public double Age { get; set; }
        public string Race { get; set; }
        public double Height { get; set; }
        public double Weight { get; set; }
        public string Gender { get; set; }
        /// <summary>
        /// The service keys here contain a hyphen, which a C# identifier cannot, so these three
        /// properties map to their JSON names by attribute.
        /// </summary>
        [JsonProperty("Pack-years")]
        public int PackYears { get; set; }
        public string Smoker { get; set; }
        /// <summary>
        /// The nullable readings stay null when not filled and are written as JSON null under
        /// Newtonsoft's default settings.
        /// </summary>
        public double? PRE_FVC { get; set; }
        public double? PRE_FEV1 { get; set; }
        public double? PRE_FEV1_FVC { get; set; }
        public double? PRE_PEF { get; set; }
        public double? PRE_FEF25 { get; set; }
        public double? PRE_FEF50 { get; set; }
        public double? PRE_FEF75 { get; set; }
        [JsonProperty("PRE_FEF25-75")]
        public double? PRE_FEF2575 { get; set; }
        public double? PRE_FIF50 { get; set; }
        public double? PRE_FET100 { get; set; }
        /// <summary>
        /// ToPftReport leaves PRE_FET100, POST_FET100, both positions, POST_MED, every value from
        /// Raw to FENO and both set names null; it fills only the PRE_ and POST_ spirometry
        /// readings and the two constant strings at the end.
        /// </summary>
        public string PRE_POSITION { get; set; }
        public string POST_POSITION { get; set; }
        public string POST_MED { get; set; }
        public double? POST_FVC { get; set; }
        public double? POST_FEV1 { get; set; }
        public double? POST_FEV1_FVC { get; set; }
        public double? POST_PEF { get; set; }
        public double? POST_FEF25 { get; set; }
        [JsonProperty("POST_FEF25-75")]
        public double? POST_FEF2575 { get; set; }
        public double? POST_FEF50 { get; set; }
        public double? POST_FEF75 { get; set; }
        public double? POST_FIF50 { get; set; }
        public double? POST_FET100 { get; set; }
        public double? Raw { get; set; }
        public double? sGaw { get; set; }
        public double? VC { get; set; }
        public double? RV { get; set; }
        public double? FRC { get; set; }
        public double? TLC { get; set; }
        public double? RV_TLC { get; set; }
        public double? DLCO { get; set; }
        public double? KCO { get; set; }
        public double? VA { get; set; }
        public double? DLCOc { get; set; }
        public double? KCOc { get; set; }
        public double? Hb { get; set; }
        public string LTX { get; set; }
        public string COVID { get; set; }
        public double? PD_20 { get; set; }
        public double? FENO { get; set; }
        public string interpretation_set { get; set; }
        public string reference_equation_set { get; set; }
        /// <summary>
        /// ToPftReport sets this and practice_environment to fixed values on every report.
        /// </summary>
        public string caldemex_spiro { get; set; }
        public string practice_environment { get; set; }
    }
}
