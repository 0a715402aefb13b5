/*
 * A user control that reads and writes a reader's network settings, each address held as four
 * separate integer boxes, and flashes firmware from a chosen file. Load must be called first to
 * supply the reader these handlers use. An update runs update on a background thread, while a
 * timer ticks every 500 ms to step a progress bar through the dispatcher. update's finally block
 * disposes that timer and re-enables the controls on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SReaderAPI;
using Microsoft.Win32;
using System.Threading;

namespace SReaderWPF
{
    /// <summary>
    /// ucIPinfo.xaml 的交互逻辑
    /// </summary>
    public partial class ucIPinfo : UserControl
    {
        /// <summary>
        /// Null until Load is called.
        /// </summary>
        SReader reader = null;

        /// <summary>
        /// Reused across clicks; its FileName is copied into tbUpdateFile after each dialog.
        /// </summary>
        OpenFileDialog openFile = new OpenFileDialog();

        /// <summary>
        /// Created in btnUpdate_Click and disposed in update's finally block, through the
        /// dispatcher.
        /// </summary>
        Timer threadingTimer;

        public ucIPinfo()
        {
            InitializeComponent();
        }

        public void Load(SReader reader)
        {
            this.reader = reader;
        }

        private void btnGetIP_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // One call returns all twelve octets; any exception from it or from filling the
                // boxes ends in the error message.
                Ip_Info p = reader.GetIp();
                this.tbIP1.Text = p.Ip1.ToString();
                this.tbIP2.Text = p.Ip2.ToString();
                this.tbIP3.Text = p.Ip3.ToString();
                this.tbIP4.Text = p.Ip4.ToString();
                //获取网关信息
                this.tbGate1.Text = p.Gate1.ToString();
                this.tbGate2.Text = p.Gate2.ToString();
                this.tbGate3.Text = p.Gate3.ToString();
                this.tbGate4.Text = p.Gate4.ToString();
                //获取掩码信息
                this.tbMask1.Text = p.Mask1.ToString();
                this.tbMask2.Text = p.Mask2.ToString();
                this.tbMask3.Text = p.Mask3.ToString();
                this.tbMask4.Text = p.Mask4.ToString();

                MessageBox.Show("success", "SReader", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception ue)
            {
                MessageBox.Show(ue.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Parses all twelve boxes, builds an Ip_Info, rejects a few zero octets, then sends it;
        /// any failed step shows a message and returns before SetIP.
        /// </summary>
        private void btnSetIp_Click(object sender, RoutedEventArgs e)
        {
            //条件判断
            if ((this.tbIP1.Text == null) || (this.tbIP2.Text == null) || (this.tbIP3.Text == null) || (this.tbIP4.Text == null))
            {
                MessageBox.Show("IP cannot be NULL", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if ((this.tbMask1.Text == null) || (this.tbMask2.Text == null) || (this.tbMask3.Text == null) || (this.tbMask4.Text == null))
            {
                MessageBox.Show("Mask cannot be NULL", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if ((this.tbGate1.Text == null) || (this.tbGate2.Text == null) || (this.tbGate3.Text == null) || (this.tbGate4.Text == null))
            {
                MessageBox.Show("Gateway cannot be NULL", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            int Ip1 = 0;
            int Ip2 = 0;
            int Ip3 = 0;
            int Ip4 = 0;

            int Mask1 = 0;
            int Mask2 = 0;
            int Mask3 = 0;
            int Mask4 = 0;

            int Gate1 = 0;
            int Gate2 = 0;
            int Gate3 = 0;
            int Gate4 = 0;

            try
            {
                // Convert.ToInt32 throws on empty or non-numeric text and on values outside int
                // range, so one bad box aborts the whole set. No 0 to 255 check is made here, so
                // "300" is accepted.
                Ip1 = Convert.ToInt32(tbIP1.Text);
                Ip2 = Convert.ToInt32(this.tbIP2.Text);
                Ip3 = Convert.ToInt32(this.tbIP3.Text);
                Ip4 = Convert.ToInt32(this.tbIP4.Text);

                Mask1 = Convert.ToInt32(this.tbMask1.Text);
                Mask2 = Convert.ToInt32(this.tbMask2.Text);
                Mask3 = Convert.ToInt32(this.tbMask3.Text);
                Mask4 = Convert.ToInt32(this.tbMask4.Text);

                Gate1 = Convert.ToInt32(this.tbGate1.Text);
                Gate2 = Convert.ToInt32(this.tbGate2.Text);
                Gate3 = Convert.ToInt32(this.tbGate3.Text);
                Gate4 = Convert.ToInt32(this.tbGate4.Text);

            }
            catch(Exception ue)
            {
                MessageBox.Show(ue.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            Ip_Info m = new Ip_Info();
            m.Ip1 = Ip1;
            m.Ip2 = Ip2;
            m.Ip3 = Ip3;
            m.Ip4 = Ip4;

            m.Mask1 = Mask1;
            m.Mask2 = Mask2;
            m.Mask3 = Mask3;
            m.Mask4 = Mask4;

            m.Gate1 = Gate1;
            m.Gate2 = Gate2;
            m.Gate3 = Gate3;
            m.Gate4 = Gate4;

            if ((Ip1 == 0) || (Ip4 == 0))
            {
                MessageBox.Show("IP cannot be 0", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Only the first octet of the mask, and below of the gateway, is checked for zero.
            if (Mask1 == 0)
            {
                MessageBox.Show("Mask cannot be 0", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (Gate1 == 0)
            {
                MessageBox.Show("Gateway cannot be 0", "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            try
            {
                // The new settings are sent now; the message says they apply after the reader
                // restarts.
                reader.SetIP(m);
                MessageBox.Show("IP information is set successfully, restarting the reader takes effect", "SReader", MessageBoxButton.OK, MessageBoxImage.Asterisk);

            }
            catch (Exception ue)
            {
                MessageBox.Show(ue.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            
            }

        }

        private void btnSelectFile_Click(object sender, RoutedEventArgs e)
        {
            // The dialog result is ignored, so FileName is copied whether or not a file was
            // picked.
            openFile.ShowDialog();
            this.tbUpdateFile.Text = openFile.FileName;
        }

        /// <summary>
        /// Set by btnUpdate_Click on the UI thread before the worker starts, then read by update on
        /// that worker.
        /// </summary>
        String path = null;

        /// <summary>
        /// Runs on the worker thread; FirmWare_Update blocks until flashing ends or throws.
        /// </summary>
        public void update()
        {
            try
            {
                reader.FirmWare_Update(path);
                MessageBox.Show("success！");
            }
            catch (Exception E)
            {
                MessageBox.Show(E.Message);
            }
            finally
            {
                // Controls belong to the UI thread, so the cleanup is queued through the
                // dispatcher; the finally block restores them on success and on failure.
                this.Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
   
                    // Stops further ticks; until this runs, each tick keeps queuing a bar step.
                    threadingTimer.Dispose();
                    pgbUpdate.Value = 0;
                    pgbUpdate.Visibility = Visibility.Hidden;
                    gbIP.IsEnabled = true;
                    btnSelectFile.IsEnabled = true;
                    btnUpdate.IsEnabled = true;
                    tbUpdateFile.IsEnabled = true;
                }));
           }
        }

        private void btnUpdate_Click(object sender, RoutedEventArgs e)
        {
            if (reader != null)
            {
                path = this.tbUpdateFile.Text;
                // Only an empty box is rejected; whether the file exists is not checked here.
                if (path == "")
                {
                    MessageBox.Show("path cannot be NULL！");
                    return;
                }
                // Disables the inputs so the IP settings and a second update can't be started
                // while flashing.
                gbIP.IsEnabled = false;
                btnSelectFile.IsEnabled = false;
                btnUpdate.IsEnabled = false;
                tbUpdateFile.IsEnabled = false;

                // A background thread does not keep the process alive if the window closes
                // mid-update.
                Thread T = new Thread(new ThreadStart(update));
                T.IsBackground = true;
                T.Start();

                this.pgbUpdate.Value = 0;   // 当前值。
                this.pgbUpdate.Minimum = 0; // 最小值。
                // With a step every 500 ms, 200 steps fill the bar after about 100 s; it then
                // stays full until update ends. It shows elapsed time, not real progress.
                this.pgbUpdate.Maximum = 200;
                pgbUpdate.Visibility = Visibility.Visible;
                // A due time of 0 makes the first tick fire at once.
                threadingTimer = new System.Threading.Timer(updateBarTick, null, 0, 500);
                
            }
        }

        /// <summary>
        /// Called on a thread-pool thread, so it marshals to the dispatcher before touching the
        /// bar, and stops incrementing at Maximum.
        /// </summary>
        private void updateBarTick(object sender)
        {
            Console.WriteLine("updateBarTick");
            this.Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
   
                if (pgbUpdate.Value < pgbUpdate.Maximum)
                {
                    Console.WriteLine("updateBarTick:" + pgbUpdate.Value);
                    pgbUpdate.Value++;
                }
                
            }));
        }


    }
}
