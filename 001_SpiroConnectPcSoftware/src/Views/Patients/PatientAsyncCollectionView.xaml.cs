/*
 * Loads the control's XAML and adds no behaviour in code-behind.
 */
using System.Windows;
using System.Windows.Controls;


namespace SpiroConnectPcSoftware.Views.Patients
{
    public partial class PatientAsyncCollectionView : UserControl
    {
        public PatientAsyncCollectionView()
        {
            InitializeComponent();
        }
    }
}
