/*
 * Collection view model of MeasurementViewModel items, with all behaviour inherited from its base.
 */
using LorveTor.Business;
using LorveTor.Wpf.Mvvm;
using SpiroConnect;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class MeasurementCollectionViewModel:CollectionViewModelBase<MeasurementViewModel>
    {

    }

}
