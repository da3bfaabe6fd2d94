/*
 * Holds an id fixed at construction and a double value. The constructor stores the value exactly,
 * while the setter first rounds it to float precision.
 */
namespace LorveTor.Business
{
    public class Measurement : IMeasurement
    {
        private readonly uint _id;
        private double _value;

        public Measurement(uint id, double value)
        {
            _id = id;
            _value = value;
        }

        public uint Id { get { return _id; } }

        public double Value {
            get { return _value; }
            set { _value = (float)value; } 
        }
    }
}
