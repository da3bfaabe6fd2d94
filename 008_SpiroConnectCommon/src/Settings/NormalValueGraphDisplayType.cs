/*
 * Display choices None, Line or Area, with None as the default zero value.
 */
namespace SpiroConnect.Common.Settings
{
    public enum NormalValueGraphDisplayType
    {
        None,
        Line,
        Area
    }
}
