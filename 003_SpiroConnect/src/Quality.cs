/*
 * Blow quality outcomes: OK, or flagged as slow start, abrupt end or cough.
 */
namespace SpiroConnect
{
    public enum Quality
    {
        OK,
        SlowStart,
        AbruptEnd,
        Cough
    }
}
