// Stand-in for the Windows Server Solutions Dashboard, the host program that shows the add-in's
// controls: one window holding the hardware panel (HardwareMonitoringControlHost) and the Wuala
// panel (through an ElementHost). Windows only.
using System;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using ZallaTec.Dashboard;

namespace Dashboard
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Form window = new Form();
            window.Text = "Dashboard";
            window.Width = 900;
            window.Height = 600;

            SplitContainer panels = new SplitContainer();
            panels.Dock = DockStyle.Fill;
            HardwareMonitoringControlHost hardware = new HardwareMonitoringControlHost();
            hardware.Dock = DockStyle.Fill;
            panels.Panel1.Controls.Add(hardware);
            ElementHost wuala = new ElementHost();
            wuala.Dock = DockStyle.Fill;
            wuala.Child = new WualaControl();
            panels.Panel2.Controls.Add(wuala);
            window.Controls.Add(panels);

            Application.Run(window);
        }
    }
}
