/*
 * Numbered value within a test; Id is read-only, Value can be changed.
 */
namespace LorveTor.Business
{
    public interface IMeasurement
    {
        uint Id { get; }

        double Value { get; set; }
    }
}
