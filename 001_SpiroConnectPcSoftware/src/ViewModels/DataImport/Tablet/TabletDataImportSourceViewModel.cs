/*
 * Tablet variant of the import-source view model, adding nothing to the base class's event
 * handling and bindings.
 */
using LorveTor.Common;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.Settings;

namespace SpiroConnectPcSoftware.ViewModels.DataImport.Tablet
{
    public class TabletDataImportSourceViewModel : DataImportSourceViewModelBase
    {
        public TabletDataImportSourceViewModel(
            ImportEngine importEngine,
            IResourceProvider resourceProvider,
            SpiroConnectSettings spiroConnectSettings)
            : base(importEngine, resourceProvider, spiroConnectSettings)
        {
        }

        /// <summary>
        /// Passes nulls, so no engine events are wired and both commands stay null.
        /// </summary>
        public TabletDataImportSourceViewModel()
            : this(null, null, null)
        {
        }
    }
}
