/*
 * Code-behind with no logic of its own; the control's content comes from the XAML that
 * InitializeComponent loads.
 */
using System.Windows.Controls;

namespace ZallaTec.Dashboard
{
    /// <summary>
    /// Interaction logic for WualaControl.xaml
    /// </summary>
    public partial class WualaControl : UserControl
    {
        #region constructor
        public WualaControl()
        {
            InitializeComponent();
        }
        #endregion constructor
    }
}
