/*
 * A user control that builds its XAML interface and keeps the SReader passed to Load, which is
 * null until then.
 */
using System.Windows;
using System.Windows.Controls;
using SReaderAPI;

namespace SReaderWPF
{
    /// <summary>
    /// ucLockTag.xaml 的交互逻辑
    /// </summary>
    public partial class ucLockTag : UserControl
    {
        SReader reader = null;

        public ucLockTag()
        {
            InitializeComponent();
 
        }

        public void Load(SReader reader)
        {
            this.reader = reader;
        }
    }
}
