/*
 * A user control that drives a reader's GPIO pins: it shows input pin levels, sets output pins and
 * runs tag scans started by an input pin. Load stores the reader and, once, copies its antenna
 * mask into the antenna checkboxes. StartListen attaches GpioStatus and ReadException and starts
 * the reader's input listeners. TrigerRead attaches GpioStatus_startRead, TagRead and
 * ReadException instead, switching plain listening off first. A pin reporting High above zero then
 * starts a background inventory loop, a 50 ms display timer and a 3 s one-shot timer that clears
 * isRead to end the loop. TagRead posts each tag to the dispatcher, where epcIndex, tagdata and
 * the counters change, and Clear resets them.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;  
using System.Threading;  
using System.Timers;

using SReaderAPI;

namespace SReaderWPF
{
    /// <summary>
    /// Interaction logic for ucGpioControl.xaml
    /// </summary>
    public partial class ucGpioControl : UserControl
    {
        /// <summary>
        /// Raised with true when trigger mode starts and with false when it stops, only if
        /// something subscribed.
        /// </summary>
        public event GpiTrigerHandler gpiTrigerEvent;
        private SReader reader = null;
        /// <summary>
        /// Loop condition of startRead. GpioStatus_startRead sets it and the 3 s timer clears it
        /// from a timer thread, while the scan thread reads it.
        /// </summary>
        private bool isRead = false;
        /// <summary>
        /// Guards against a second scan while one runs. Set on trigger and cleared by startRead
        /// when its loop ends or fails.
        /// </summary>
        bool isThread = false;
        Thread thread = null;
        ObservableCollection<Tag> tagdata = new ObservableCollection<Tag>();
        /// <summary>
        /// EPCs seen since the last Clear. It decides whether TagRead adds a grid row or updates an
        /// existing one, so each EPC has at most one row.
        /// </summary>
        Dictionary<string, TagData> epcIndex = new Dictionary<string, TagData>();
        /// <summary>
        /// Counts distinct EPCs and supplies the Id of each new row, while total counts every read,
        /// repeats included.
        /// </summary>
        int tagNumber = 0;
        int total = 0;
        /// <summary>
        /// Milliseconds shown as read time; each 50 ms tick of threadingTimer adds 50, and only
        /// Clear resets it.
        /// </summary>
        int time = 0;
        /// <summary>
        /// Makes Load query the antennas only for the first non-null reader that succeeds.
        /// </summary>
        bool isFirst = false;
        System.Timers.Timer readTimeoutTimer;
        System.Threading.Timer threadingTimer;
        public ucGpioControl()
        {
            InitializeComponent();

            // Hold-time choices 0 to 5. The selected index equals the value, and btnSetGPO_Click
            // sends that index.
            List<int> lt = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                lt.Add(i);
            }

            cbTime.ItemsSource = lt;
            cbTime.SelectedIndex = 0;

            // Thirty labels from "0*200ms" to "29*200ms". Each antenna box starts at index 10.
            List<string> timeList = new List<string>();
            for (int i = 0; i < 30; i++)
            {
                timeList.Add(Convert.ToString(i) + "*200ms");
            }

            cbAnt1Time.ItemsSource = timeList;
            cbAnt1Time.SelectedIndex = 10;
            cbAnt2Time.ItemsSource = timeList;
            cbAnt2Time.SelectedIndex = 10;
            cbAnt3Time.ItemsSource = timeList;
            cbAnt3Time.SelectedIndex = 10;
            cbAnt4Time.ItemsSource = timeList;
            cbAnt4Time.SelectedIndex = 10;

            dgTagResult.ItemsSource = tagdata;

        }

        public void Load(SReader reader)
        {
            this.reader = reader;
            try
            {
                // isFirst is set only after getAnt returns, so a failed query leaves it false and
                // the next Load tries again.
                if (reader != null && !isFirst)
                {
                    getAnt();
                    isFirst = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void getAnt()
        {
            // Bit 0 of Ant maps to antenna 1 and bit 3 to antenna 4. For example, Ant = 5 (binary
            // 0101) checks cbAnt1 and cbAnt3 and clears cbAnt2 and cbAnt4; higher bits are
            // ignored.
            ReaderInfo info = reader.GetReaderInfo();
            int ant = info.Ant;

            if ((ant & (1 << 0)) != 0)
                cbAnt1.IsChecked = true;
            else
                cbAnt1.IsChecked = false;

            if ((ant & (1 << 1)) != 0)
                cbAnt2.IsChecked = true;
            else
                cbAnt2.IsChecked = false;

            if ((ant & (1 << 2)) != 0)
                cbAnt3.IsChecked = true;
            else
                cbAnt3.IsChecked = false;

            if ((ant & (1 << 3)) != 0)
                cbAnt4.IsChecked = true;
            else
                cbAnt4.IsChecked = false;
        }


        public void GpioStatus(object sender, GpioStatusEventArgs e)
        {
            Console.WriteLine("ID:{0}, High: {1}", e.Gpio_Pin.Id, e.Gpio_Pin.High);

            // The reader may raise this off the UI thread, so label updates are posted to the
            // dispatcher. Pin Ids other than 1 to 3 only reach the console.
            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                if (1 == e.Gpio_Pin.Id)
                    lbGPI1.Content = e.Gpio_Pin.High.ToString();
                if (2 == e.Gpio_Pin.Id)
                    lbGPI2.Content = e.Gpio_Pin.High.ToString();
                if (3 == e.Gpio_Pin.Id)
                    lbGPI3.Content = e.Gpio_Pin.High.ToString();

            }), null);
        }

        private void readTimeout(Object source, System.Timers.ElapsedEventArgs e)
        {
            // Fires once, 3000 ms after a trigger. startRead sees the cleared flag only after its
            // current Inventry call returns, so a scan lasts about 3 s plus one round.
            isRead = false;
        }

        private void readTimeTick(Object source)
        {
            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // Runs on the UI thread, as Clear and TagRead's updates do, so time is only
                // touched there.
                time += 50;
                tbReadTime.Text = time.ToString();
            }), null);
        }

        public void GpioStatus_startRead(object sender, GpioStatusEventArgs e)
        {
            Console.WriteLine("ID:{0}, High: {1}", e.Gpio_Pin.Id, e.Gpio_Pin.High);

            // Levels of zero or below are ignored. While isThread is true, further high levels are
            // ignored too, so scans never overlap.
            if (e.Gpio_Pin.High > 0 && !isThread)
            {
                isRead = true;
                isThread = true;
                // The 50 ms display timer starts at once (due time 0), before the thread, and is
                // disposed by startRead when the loop ends or fails.
                threadingTimer = new System.Threading.Timer(readTimeTick, null, 0, 50);

                thread = new Thread(startRead);
                // A background thread does not keep the process alive if the window closes
                // mid-scan.
                thread.IsBackground = true;
                thread.Start();

                //:创建定时器
                readTimeoutTimer = new System.Timers.Timer(3000);
                // A new timer is made on each trigger. With AutoReset false it fires once, and
                // setting Enabled starts it.
                readTimeoutTimer.Elapsed += new ElapsedEventHandler(readTimeout);
                readTimeoutTimer.AutoReset = false;
                readTimeoutTimer.Enabled = true;
            }
        }

        public void ReadException(object sender, ReaderExceptionEventArgs e)
        {
            MessageBox.Show(e.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void btnStartListener_Click(object sender, RoutedEventArgs e)
        {
            // The button text doubles as the listening state, so it must match the strings tested
            // here and in btnInvertry_Click.
            if (btnStartListener.Content.Equals("StartListen"))
            {
                try
                {
                    reader.GpioStatus += new EventHandler<GpioStatusEventArgs>(GpioStatus);
                    reader.ReadException += new EventHandler<ReaderExceptionEventArgs>(ReadException);
                    reader.Gpi_Listeners_start();
                    btnStartListener.Content = "StopListen";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                try
                {
                    reader.Gpi_Listeners_stop();
                    // Removing a freshly created delegate works because delegates compare equal by
                    // target and method.
                    reader.GpioStatus -= new EventHandler<GpioStatusEventArgs>(GpioStatus);
                    reader.ReadException -= new EventHandler<ReaderExceptionEventArgs>(ReadException);
                    btnStartListener.Content = "StartListen";
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void btnSetGPO_Click(object sender, RoutedEventArgs e)
        {
            int g1 = 0;
            int g2 = 0;
            int g3 = 0;
            int holdTime = 0;
            int level = 0;
            if ((bool)cbGPO1.IsChecked)
                g1 = 1;
            if ((bool)cbGPO2.IsChecked)
                g2 = 1;
            if ((bool)cbGPO3.IsChecked)
                g3 = 1;
            // The hold time is the selected index, which equals the listed value.
            holdTime = cbTime.SelectedIndex;

            if ((bool)rbHigh.IsChecked)
                level = 1;
            else
                level = 0;

            try
            {
                // Each checked output is set on its own with the same level and hold time. An
                // exception stops the remaining pins, leaves earlier ones set and skips the
                // Success message.
                if (1 == g1)
                    reader.SetGPO(1, level, holdTime);
                if (1 == g2)
                    reader.SetGPO(2, level, holdTime);
                if (1 == g3)
                    reader.SetGPO(3, level, holdTime);
                MessageBox.Show("Success", "SReader", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Resets the counters and both tag stores together, keeping epcIndex and the grid rows
            // in step. A scan still running keeps adding reads afterwards.
            time = 0;
            tbReadTime.Text = "0";
            tagNumber = 0;
            total = 0;
            tbTagTotal.Text = "0";
            tbCount.Text = "0";
            epcIndex.Clear();
            tagdata.Clear();
        }

        /// <summary>
        /// Loops on inventory until isRead turns false. Tags reach the grid through the TagRead
        /// event. On an exception, isThread is cleared so the next trigger can start a new scan,
        /// and the 50 ms timer is disposed as well.
        /// </summary>
        private void startRead()
        {
            // Q 4 and session 1, as the inventory tab starts with.
            int q = 4;
            int session = 1;
            SReaderAPI.Gen2.InventryValue iv = null;

            try
            {

                // Built once and reused for every inventory pass.
                iv = new SReaderAPI.Gen2.InventryValue(q, session);
                while (isRead)
                {
                    // Each call is one inventory round whose tags arrive through the TagRead
                    // event. isRead is checked only between rounds.
                    reader.Inventry(iv, null);
                }
            }
            catch (Exception ex)
            {
                isThread = false;
                threadingTimer.Dispose();
                MessageBox.Show("Error:" + ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            isThread = false;

            threadingTimer.Dispose();
        }

        public void TagRead(object sender, TagReadDataEventArgs e)
        {
            // Values are read before posting, so the queued lambda uses them; e.TagData itself is
            // still captured for epcIndex.
            string epc = e.TagData.EpcString;
            int ant = e.TagData.Ant;
            int rssi = e.TagData.Rssi;

            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // For example, the first read of an EPC adds a row with Id 1 and Count 1. A second
                // read of the same EPC updates Rssi and Ant and raises Count to 2. total then
                // reads 2 while tbTagTotal shows 1.
                if (!epcIndex.ContainsKey(epc))
                {
                    epcIndex.Add(epc, e.TagData);
                    tagNumber++;
                    tagdata.Add(new Tag()
                    {
                        Id = tagNumber,
                        Epc = epc,
                        Ant = ant,
                        Rssi = rssi,
                        Count = 1
                    });
                    tbTagTotal.Text = tagNumber.ToString();
                }
                else
                {
                    // Linear search by EPC. Because epcIndex keeps EPCs unique, at most one row
                    // matches.
                    for (int i = 0; i < tagdata.Count; i++)
                    {
                        if (Object.Equals(tagdata[i].Epc, epc))
                        {
                            tagdata[i].Rssi = rssi;
                            tagdata[i].Count++;
                            tagdata[i].Ant = ant;
                        }
                    }
                }
                total++;
                tbCount.Text = total.ToString();

            }), null);
        }

        private void btnInvertry_Click(object sender, RoutedEventArgs e)
        {
            // Plain listening is switched off first, detaching its handlers, so only the trigger
            // handlers stay attached.
            if (btnStartListener.Content.Equals("StopListen"))
            {
                btnStartListener_Click(this, null);
            }
            if (btnInvertry.Content.Equals("TrigerRead"))
            {
                try
                {
                    reader.GpioStatus += new EventHandler<GpioStatusEventArgs>(GpioStatus_startRead);
                    reader.ReadException += new EventHandler<ReaderExceptionEventArgs>(ReadException);
                    reader.TagRead += new EventHandler<TagReadDataEventArgs>(TagRead);
                    // The listener starts after the handlers are attached, so its first events
                    // reach them.
                    reader.Gpi_Listeners_start();
                    btnInvertry.Content = "Stop";
                    if (gpiTrigerEvent != null)
                        gpiTrigerEvent(true);
                }
                catch (Exception ex)
                {
                    // The handlers attached above are taken off again when the listener does not start.
                    if (reader != null)
                    {
                        reader.GpioStatus -= new EventHandler<GpioStatusEventArgs>(GpioStatus_startRead);
                        reader.TagRead -= new EventHandler<TagReadDataEventArgs>(TagRead);
                        reader.ReadException -= new EventHandler<ReaderExceptionEventArgs>(ReadException);
                    }
                    MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            else
            {
                // Stops the listener and detaches the trigger handlers. A scan already running
                // continues until its 3 s timer clears isRead.
                reader.Gpi_Listeners_stop();
                reader.GpioStatus -= new EventHandler<GpioStatusEventArgs>(GpioStatus_startRead);
                reader.TagRead -= new EventHandler<TagReadDataEventArgs>(TagRead);
                reader.ReadException -= new EventHandler<ReaderExceptionEventArgs>(ReadException);
                btnInvertry.Content = "TrigerRead";
                if (gpiTrigerEvent != null)
                    gpiTrigerEvent(false);
            }
        }
    }
}
