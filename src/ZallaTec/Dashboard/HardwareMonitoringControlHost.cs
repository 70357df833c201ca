/*
 * Hosts the WPF HardwareMonitoringControl inside Windows Forms through an ElementHost docked to
 * fill this control.
 */
using System.Windows.Forms;

namespace ZallaTec.Dashboard
{
    public partial class HardwareMonitoringControlHost : UserControl
    {
        public HardwareMonitoringControlHost()
        {
            InitializeComponent();
        }
    }
}
