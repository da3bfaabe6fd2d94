/*
 * Exposes a test's live data as a settable list of LiveDataPoint items.
 */
using System.Collections.Generic;

namespace LorveTor.Business.Spirometry
{
    public interface ISpirometryTest
    {
        IList<LiveDataPoint> LiveData { get; set; }
    }
}
