/*
 * A measurement keyed by spirometry parameter: the enum is stored as the base class's uint Id and
 * Parameter casts it back.
 */
namespace LorveTor.Business.Spirometry
{
    public class SpirometryMeasurement : Measurement, ISpirometryMeasurement
    {
        public SpirometryMeasurement(SpirometryParameter parameter, double value)
            : base( (uint)parameter, value )
        {
        }

        public SpirometryParameter Parameter
        {
            get
            {
                return (SpirometryParameter)this.Id;
            }
        }
    }
}
