/*
 * One button toggles between connecting and disconnecting. On connect it builds a TCP or serial
 * transport and a SerialReader, sets the baud rate for serial, connects and reads the reader's
 * information. It keeps the reader and raises ChangeReaderEvent only after all of this succeeds;
 * on any failure it shuts the new reader down and shows the error. Load lets another view hand in
 * a reader and refreshes the labels.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using SReaderAPI;

namespace SReaderWPF
{
    /// <summary>
    /// Connects to a reader by network (type 0) or serial port (type 1), shows its information and
    /// reports the connected reader, or null after a disconnect, through ChangeReaderEvent.
    /// </summary>
    public partial class ucReaderInfo : UserControl
    {
        public event ChangeReaderHandler ChangeReaderEvent;
        SReader reader = null;
        /// <summary>
        /// Holds the last connection type so that the disconnect event can report it.
        /// </summary>
        int type = 0;

        public ucReaderInfo()
        {
            InitializeComponent();
            cbPort.ItemsSource = SerialPort.GetPortNames();
            cbBaud.ItemsSource = new List<int> { 9600, 19200, 38400, 57600, 115200 };
            // Index 4 selects 115200 from the list above.
            cbBaud.SelectedIndex = 4;
        }

        public SReader getReader()
        {
            return reader;
        }

        /// <summary>
        /// Takes the reader and shows its information again.
        /// </summary>
        public void Load(SReader reader)
        {
            this.reader = reader;
            if (reader == null)
                return;
            try
            {
                showInfo(reader.GetReaderInfo());
            }
            catch (Exception ex)
            {
                // Errors are shown to the user rather than thrown to the caller.
                MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void showInfo(ReaderInfo info)
        {
            lbModule.Content = info.Type.ToString();
            lbVersion.Content = info.VersionH + "." + info.VersionL;
            lbPower.Content = info.Power.ToString();
            // MaxFre is shown raw, so its top two band bits are part of the number: a MaxFre of
            // 0xB1 shows 177.
            lbFre.Content = info.MaxFre + " / " + info.MinFre;
            lbScntm.Content = info.Scntm.ToString();
            lbAnt.Content = "0x" + info.Ant.ToString("X2");
            lbCheckAnt.Content = info.CheckAnt.ToString();
        }

        private void btnConnect_Click(object sender, RoutedEventArgs e)
        {
            // With a reader present the button acts as Disconnect: it shuts the reader down,
            // re-enables the connection settings and reports null with the old type and module 0.
            if (reader != null)
            {
                reader.ShutDown();
                reader = null;
                btnConnect.Content = "Connect";
                gbConnect.IsEnabled = true;
                if (ChangeReaderEvent != null)
                    ChangeReaderEvent(null, type, 0);
                return;
            }
            type = rbNet.IsChecked.Value ? 0 : 1;
            // The network path uses the typed address and the serial path uses the port name;
            // either string is passed to SerialReader as its address.
            string address = type == 0 ? tbAddress.Text.Trim() : cbPort.Text.Trim();
            if (address == "")
            {
                MessageBox.Show("Address cannot be NULL", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            SerialTransport transport;
            if (type == 0)
                transport = new SerialTransportTCP(address);
            else
                transport = new SerialTransportNative();
            SerialReader sr = new SerialReader(address, transport);
            try
            {
                if (type == 1)
                    sr.SetRate((int)cbBaud.SelectedItem);
                sr.Connect();
                ReaderInfo info = sr.GetReaderInfo();
                showInfo(info);
                // The field is assigned only after Connect and GetReaderInfo succeed, so a failure
                // leaves reader null and the button still in its Connect state.
                reader = sr;
                btnConnect.Content = "Disconnect";
                gbConnect.IsEnabled = false;
                if (ChangeReaderEvent != null)
                    ChangeReaderEvent(reader, type, info.Type);
            }
            catch (Exception ex)
            {
                // Shuts down the reader that failed, so its port or socket is not left open.
                sr.ShutDown();
                MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
