using System.Windows.Controls;
using ZallaTec.Dashboard.WPFViewModel;

namespace ZallaTec.Dashboard
{
    /// <summary>
    /// Interaction logic for HardwareMonitoringControl.xaml
    /// </summary>
    public partial class HardwareMonitoringControl : UserControl
    {
        #region constructor
        public HardwareMonitoringControl()
        {
            InitializeComponent();
        }
        #endregion constructor

        /// <summary>
        /// Executes the LED intensity command.
        /// </summary>
        /// <param name="sender">The object sending the event.</param>
        /// <param name="e">The LED intensity value changed event.</param>
        private void Slider_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            Slider s = (Slider)sender;
            HardwareMonitoringControlViewModel hcvm = (HardwareMonitoringControlViewModel)s.DataContext;
            // Runs on every slider change, so the device follows the slider live; only
            // ValidateCommand calls SetRegIntensity. The DataContext is the view model declared in
            // the XAML.
            hcvm.SetIntensity.Execute(hcvm);
        }
    }
}
