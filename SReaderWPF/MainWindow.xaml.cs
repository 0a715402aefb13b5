/*
 * Hosts the tag-tool tabs and keeps them in step with the current reader connection. The
 * readerInfo panel raises ChangeReaderEvent, and readerChangeEvent caches the reader, type and
 * module, then enables tabs: inventory, write and lock whenever a reader exists, and GPIO and IP
 * only when type is 0. Choosing an entry from the image's context menu, or focusing a tab, passes
 * the reader into that panel's Load, and most of these paths re-read the reader from readerInfo
 * first. The inventory and GPIO panels report busy states back through events, and the other tabs
 * stay disabled until those events report false.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SReaderAPI;

namespace SReaderWPF
{
    /// <summary>
    /// Raised by the reader-info panel with a reader, or null, plus the type and module values that
    /// decide which tabs open here.
    /// </summary>
    public delegate void ChangeReaderHandler(SReader reader, int type, int module);
    /// <summary>
    /// The inventory panel sends this flag; in inver_ChangeEvent, true disables the other tabs and
    /// false restores them.
    /// </summary>
    public delegate void ChangeControlHandler(bool value);
    public delegate void GpiTrigerHandler(bool value);
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Cached reader shared by every tab load; readerChangeEvent sets it, several handlers
        /// overwrite it from readerInfo.getReader(), and it can be null before a connection.
        /// </summary>
        private SReader reader = null;
        /// <summary>
        /// Passed to the inventory panel on every load.
        /// </summary>
        private int module=0;
        /// <summary>
        /// Decides the GPIO and IP tabs: only type 0 enables them.
        /// </summary>
        private int type=0;
        public MainWindow()
        {
            InitializeComponent();
            // This subscription is the route by which reader, type and module reach the window.
            readerInfo.ChangeReaderEvent += new ChangeReaderHandler(readerChangeEvent);
        }

        /// <summary>
        /// Clicking the image shows the context menu; ctMenuItem_Click hides it again once an entry
        /// is chosen.
        /// </summary>
        private void images1_MouseDown(object sender, MouseButtonEventArgs e)
        {
            ctMenu.Visibility = Visibility.Visible;
        }

        private void tiReaderInfo_GotFocus(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("tiReaderInfo_GotFocus");
        }

        private void ctMenuItem_Click(object sender, RoutedEventArgs e)
        {

            // Re-read from the info panel before each menu action, so the chosen panel gets the
            // latest reader rather than only the cached field.
            reader = readerInfo.getReader();
            Console.WriteLine("ctMenuItem_Click");
            ctMenu.Visibility = Visibility.Hidden;
            // Cases match the menu header text exactly, so renaming a header in XAML leaves its
            // case unreached.
            switch ((sender as MenuItem).Header.ToString())
            {
                case "读写器信息":
                    // Each case focuses and shows its tab, then loads the panel; focusing can also
                    // fire the tab's GotFocus handler, so a panel may be loaded twice.
                    tiReaderInfo.Focus();
                    tiReaderInfo.Visibility = Visibility.Visible;
                    readerInfo.Load(reader);
                    break;
                case "盘点":
                    tiInvertery.Focus();
                    tiInvertery.Visibility = Visibility.Visible;
                    Invertery.Load(reader,module);
                    break;
                case "写标签":
                    tiWriteTag.Focus();
                    tiWriteTag.Visibility = Visibility.Visible;
                    WriteTag.Load(reader);
                    break;
                case "锁标签":
                    tiLockTag.Focus();
                    tiLockTag.Visibility = Visibility.Visible;
                    LockTag.Load(reader);
                    break;
                case "GPIO":
                    tiGpioInfo.Focus();
                    tiGpioInfo.Visibility = Visibility.Visible;
                    GpioControl.Load(reader);
                    break;
                case "IP设置":
                    tiIpInfo.Focus();
                    tiIpInfo.Visibility = Visibility.Visible;
                    IpInfo.Load(reader);
                    break;
            }

        }
		/// <summary>
		/// change tabItem Enable when connected;
		/// </summary>
		/// <param name="type"></param>
		/// <param name="module"></param>
        private void readerChangeEvent(SReader reader,int type,int module)
        {
            Console.WriteLine("readerChangeEvent");
            this.module = module;
            this.type = type;
            this.reader = reader;
            // For example, a reader with type 1 enables inventory, write and lock but leaves GPIO
            // and IP disabled.
            if (null != reader)
            {
                tiInvertery.IsEnabled = true;
                tiWriteTag.IsEnabled = true;
                tiLockTag.IsEnabled = true;
                if (0 == type)
                {
                    tiGpioInfo.IsEnabled = true;
                    tiIpInfo.IsEnabled = true;
                }
                else
                {
                    tiGpioInfo.IsEnabled = false;
                    tiIpInfo.IsEnabled = false;
                }
            }
            else
            {
                tiInvertery.IsEnabled = false;
                tiWriteTag.IsEnabled = false;
                tiLockTag.IsEnabled = false;
                tiGpioInfo.IsEnabled = false;
                tiIpInfo.IsEnabled = false;
            }
        }
        /// <summary>
        /// Switches all five function tabs together; unlike readerChangeEvent, true enables GPIO
        /// and IP whatever the type.
        /// </summary>
        private void controlChangeEvent(bool value)
        {
            if (value)
            {
                this.tiInvertery.IsEnabled = true;
                this.tiWriteTag.IsEnabled = true;
                this.tiLockTag.IsEnabled = true;
                this.tiGpioInfo.IsEnabled = true;
                this.tiIpInfo.IsEnabled = true;
            }
            else
            {
                this.tiInvertery.IsEnabled = false;
                this.tiWriteTag.IsEnabled = false;
                this.tiLockTag.IsEnabled = false;
                this.tiGpioInfo.IsEnabled = false;
                this.tiIpInfo.IsEnabled = false;
            }
        }

        /// <summary>
        /// While the inventory panel reports true, every tab except the inventory tab is disabled.
        /// False restores them, the GPIO and IP tabs only for type 0, as readerChangeEvent does.
        /// </summary>
        private void inver_ChangeEvent(bool value)
        {
            if (value)
            {
                this.tiReaderInfo.IsEnabled = false;
                this.tiWriteTag.IsEnabled = false;
                this.tiLockTag.IsEnabled = false;
                this.tiGpioInfo.IsEnabled = false;
                this.tiIpInfo.IsEnabled = false;
            }
            else
            {
                this.tiReaderInfo.IsEnabled = true;
                this.tiWriteTag.IsEnabled = true;
                this.tiLockTag.IsEnabled = true;
                this.tiGpioInfo.IsEnabled = 0 == type;
                this.tiIpInfo.IsEnabled = 0 == type;
            }
        }

        /// <summary>
        /// Uses the cached field rather than re-reading readerInfo; with no reader, the panel is
        /// still loaded, with null.
        /// </summary>
        private void tiInvertery_GotFocus(object sender, RoutedEventArgs e)
        {
            if (null != reader)
            {
                Invertery.Load(reader,module);
                // Removed first, so repeated focus keeps a single subscription.
                Invertery.ChangeControlEvent -= new ChangeControlHandler(inver_ChangeEvent);
                Invertery.ChangeControlEvent += new ChangeControlHandler(inver_ChangeEvent);
            }
            else
            {
                Invertery.Load(null,module);
                Console.WriteLine("tiInvertery_GotFocus11");
            }
        }

        /// <summary>
        /// Also relies on the cached field; with no reader, WriteTag keeps whatever reader it was
        /// last loaded with.
        /// </summary>
        private void tiWriteTag_GotFocus(object sender, RoutedEventArgs e)
        {
            if (null != reader)
                WriteTag.Load(reader);
        }

        private void tiLockTag_GotFocus(object sender, RoutedEventArgs e)
        {
            // Like the GPIO and IP tabs, refreshes the reader from the info panel before loading.
            reader = readerInfo.getReader();
            if (null != reader)
                LockTag.Load(reader);
        }

        /// <summary>
        /// Busy flag from the GPIO panel: true locks every tab except GPIO; false reopens them all,
        /// including IP, with no type check, unlike inver_ChangeEvent.
        /// </summary>
        private void gpi_ChangeEvent(bool value)
        {
            if (value)
            {
                this.tiReaderInfo.IsEnabled = false;
                this.tiInvertery.IsEnabled = false;
                this.tiWriteTag.IsEnabled = false;
                this.tiLockTag.IsEnabled = false;
                this.tiIpInfo.IsEnabled = false;
            }
            else
            {
                this.tiReaderInfo.IsEnabled = true;
                this.tiInvertery.IsEnabled = true;
                this.tiWriteTag.IsEnabled = true;
                this.tiLockTag.IsEnabled = true;
                this.tiIpInfo.IsEnabled = true;
            }
        }

        private void tiGpioInfo_GotFocus(object sender, RoutedEventArgs e)
        {
            reader = readerInfo.getReader();
            if (null != reader)
            {
                GpioControl.Load(reader);
                // Same remove-then-add pattern as the inventory tab, so repeated focus never
                // stacks handlers.
                GpioControl.gpiTrigerEvent -=new GpiTrigerHandler(gpi_ChangeEvent);
                GpioControl.gpiTrigerEvent +=new GpiTrigerHandler(gpi_ChangeEvent);
            }
        }

        private void tiIpInfo_GotFocus(object sender, RoutedEventArgs e)
        {
            reader = readerInfo.getReader();
            if (null != reader)
                IpInfo.Load(reader);
        }
    }
}
