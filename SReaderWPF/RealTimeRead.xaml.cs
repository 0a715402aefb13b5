/*
 * Code-behind for a user control whose only behavior is running its XAML-defined initialization in
 * the constructor.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;  
using System.Timers;

using SReaderAPI;


namespace SReaderWPF
{
    /// <summary>
    /// RealTimeRead.xaml 的交互逻辑
    /// </summary>
    public partial class RealTimeRead : UserControl
    {
        public RealTimeRead()
        {
            InitializeComponent();
        }
    }
}
