/*
 * Code-behind for the results view; its constructor only loads the XAML through
 * InitializeComponent, and it holds no other logic.
 */
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Controls;
using LiveView.Logic.CrossCutting.Events;
using LiveView.Logic.Scale;
using LiveView.Logic.Tools;

namespace LiveView.Logic.ImageAnalysis.Results
{
    /// <summary>
    /// Interaction logic for AnalysisResultsView.xaml
    /// </summary>
    public partial class AnalysisResultsView : UserControl
    {
        public AnalysisResultsView()
        {
            InitializeComponent();
        }
    }
}
