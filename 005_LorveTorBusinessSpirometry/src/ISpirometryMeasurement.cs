/*
 * Extends IMeasurement with a read-only SpirometryParameter that tags the measurement.
 */
namespace LorveTor.Business.Spirometry
{
    public interface ISpirometryMeasurement : IMeasurement
    {
        SpirometryParameter Parameter { get; }
    }
}
