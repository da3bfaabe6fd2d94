/*
 * Wraps a DemispanModel for editing and exposes its Value along with two results worked out from
 * it on every read: whether it lies in the accepted range, and a height computed from the whole
 * model. Setting Value raises change notifications for all three, so a bound view re-reads the
 * derived ones.
 */
using LorveTor.Business.Demispan;
using LorveTor.Wpf.Mvvm;

namespace SpiroConnectPcSoftware.ViewModels.Patients
{
    public class DemispanEditViewModel : ValidatingViewModel<DemispanModel>
    {
        private readonly DemispanToHeightCalculator heightCalculator;

        public DemispanEditViewModel(DemispanModel model)
            : base(model)
        {
            this.heightCalculator = new DemispanToHeightCalculator();
        }

        public DemispanEditViewModel()
            : this(new DemispanModel())
        {
        }

        public float Value
        {
            get
            {
                return this.Model.Value;
            }
            set
            {
                this.Model.Value = value;
                this.NotifyPropertyChanged(nameof(this.Value));
                this.NotifyPropertyChanged(nameof(Height));
                this.NotifyPropertyChanged(nameof(this.IsDemiSpanWithinLimits));
            }
        }

        public bool IsDemiSpanWithinLimits
        {
            get
            {
                // Inclusive at both ends: 17 and 33 pass, while 16.9 and 33.1 fail.
                return (Model.Value >= 17 && Model.Value <= 33);
            }
        }

        public float Height
        {
            get
            {
                return this.heightCalculator.CalculateHeight(this.Model);
            }
        }
    }
}
