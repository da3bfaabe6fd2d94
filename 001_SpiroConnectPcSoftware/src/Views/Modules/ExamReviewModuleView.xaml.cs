/*
 * Code-behind for the exam review module view; it only loads its XAML components.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Modules
{
    /// <summary>
    /// ExamReviewModuleView.xaml 的互動邏輯
    /// </summary>
    public partial class ExamReviewModuleView : UserControl
    {
        public ExamReviewModuleView()
        {
            InitializeComponent();
        }


    }
}
