/*
 * Code-behind for the exam selection module view; it only loads its XAML components.
 */
using System.Windows.Controls;

namespace SpiroConnectPcSoftware.Views.Modules
{
    /// <summary>
    /// ExamSelectionModuleView.xaml 的互動邏輯
    /// </summary>
    public partial class ExamSelectionModuleView : UserControl
    {
        public ExamSelectionModuleView()
        {
            InitializeComponent();
        }


    }
}
