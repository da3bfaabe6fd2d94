/*
 * A database import source with no behaviour of its own over DataImportSourceViewModelBase. It
 * forwards the import engine, resource provider and settings to the base class.
 */
using LorveTor.Business;
using LorveTor.Business.Spirometry.NormalValues;
using LorveTor.Common;
using LorveTor.Wpf.Mvvm;
using LorveTor.Wpf.Threading;
using SpiroConnect.Common.DataImport;
using SpiroConnect.Common.Settings;
using SpiroConnectPcSoftware.ViewModels.Patients;

namespace SpiroConnectPcSoftware.ViewModels.DataImport.Database
{
    public class DatabaseImportSourceViewModel : DataImportSourceViewModelBase
    {
        public DatabaseImportSourceViewModel(ImportEngine importEngine, IResourceProvider resourceProvider, SpiroConnectSettings spiroConnectSettings)
            : base(importEngine, resourceProvider, spiroConnectSettings)
        {
        }

        /// <summary>
        /// Forwards null for all three base arguments.
        /// </summary>
        public DatabaseImportSourceViewModel()
            : this(null, null, null)
        {
        }
    }
}
