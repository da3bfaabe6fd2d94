/*
 * Presents tablet data import as an app module with a fixed, untranslated title. The view binds to
 * a tablet import source view model, which is built from the import engine, resource provider and
 * settings.
 */
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.DataImport;
using SpiroConnectPcSoftware.ViewModels.DataImport.Tablet;
using LorveTor.Common;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
	public class DataImportModuleViewModel : AppModuleViewModelBase
	{
		public DataImportSourceViewModelBase DataImportSourceViewModel { get; set; }

		public DataImportModuleViewModel (ImportEngine importEngine, IResourceProvider resourceProvider, SpiroConnectSettings spiroConnectSettings)
		{
			Title = "Data Import";

			DataImportSourceViewModel = new TabletDataImportSourceViewModel (importEngine, resourceProvider, spiroConnectSettings);
		}
	}
}
