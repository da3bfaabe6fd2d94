/*
 * Wraps one IMeasurement for display, passing it unchanged to the generic base.
 */
using LorveTor.Business;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.Tests
{
    public class MeasurementViewModel:GenericViewModel<IMeasurement>
    {
        public MeasurementViewModel(IMeasurement model):base(model)
        {
            
        }   
    }
}
