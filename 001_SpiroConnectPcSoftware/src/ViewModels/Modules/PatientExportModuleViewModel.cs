/*
 * Defines the patient export module, whose constructor only sets a fixed, untranslated title for
 * the module.
 */
using LorveTor.Common;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.DataImport;
using SpiroConnectPcSoftware.ViewModels.DataImport.Tablet;

namespace SpiroConnectPcSoftware.ViewModels.Modules
{
	public class PatientExportModuleViewModel : AppModuleViewModelBase
	{
		public PatientExportModuleViewModel (ImportEngine importEngine, IResourceProvider resourceProvider,
            SpiroConnectSettings spiroConnectSettings)
		{
			Title = "Patient Export";
		}
	}
}
