/*
 * Before each DoWork run, sets the worker thread's UI culture to the culture given at
 * construction, so localised lookups match the caller.
 */
using System.ComponentModel;
using System.Globalization;
using System.Threading;

namespace LorveTor.Common.Async {
  public class LocalisedBackgroundWorker : BackgroundWorker {
    readonly CultureInfo uiCulture;

    public LocalisedBackgroundWorker(CultureInfo uiCulture) {
      this.uiCulture = uiCulture;
    }

    protected override void OnDoWork(DoWorkEventArgs e) {
      Thread.CurrentThread.CurrentUICulture = uiCulture;
      base.OnDoWork(e);
    }
  }
}
