/*
 * Runs an RFID tag inventory panel. initParam fills the option lists, Load adapts the controls to
 * the module type and reads the antenna mask once, and the Read/Stop button starts or stops a
 * background inventory thread. startRead copies the settings on the UI thread through
 * Dispatcher.Invoke, then calls the reader's inventory methods in a loop until isRead is cleared,
 * rotating through the chosen antennas. Reader TagRead events are posted back to the UI thread: a
 * new EPC becomes a row in the bound collection, and a repeat updates that row's count, RSSI and
 * antenna. Stopping clears isRead, waits on asyncStoppedEvent if the loop has begun, unsubscribes
 * from TagRead and disposes the elapsed-time timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using SReaderAPI;
using Gen2 = SReaderAPI.Gen2;

namespace SReaderWPF
{
    public partial class ucInvertery : UserControl
    {
        /// <summary>
        /// Raised with true when reading starts and false when it stops, so a listener can follow
        /// the running state.
        /// </summary>
        public event ChangeControlHandler ChangeControlEvent;
        SReader reader = null;
        /// <summary>
        /// Rows shown in the result grid; it is changed only inside Dispatcher callbacks, because
        /// it is bound to the grid.
        /// </summary>
        ObservableCollection<Tag> tagdata = new ObservableCollection<Tag>();
        /// <summary>
        /// Records every EPC already seen and decides whether a read adds a row or updates one. It
        /// must be cleared together with tagdata.
        /// </summary>
        private Dictionary<string, TagData> epcIndex = new Dictionary<string, TagData>();
        int total = 0;       //计算读卡次数
        int tagNumber = 0;   //计算读到卡的数量
        bool isRead = false;  //是否正在读卡
        Semaphore sema = new Semaphore(1, 1);  //正在循序访问的资源数为1

        int time = 0;        //计算读卡耗时
        System.Windows.Threading.DispatcherTimer timer = null;

        Thread thread;
        ManualResetEvent asyncStoppedEvent;  //通知读卡线程停止
        /// <summary>
        /// Fires every 50 ms on a pool thread while reading; it is created on Read and disposed on
        /// Stop.
        /// </summary>
        System.Threading.Timer threadingTimer;
        bool isStart = false;      //读卡线程启动还是停止
        bool isFirst = false;      //是否第一次启动
        /// <summary>
        /// isMixRead and isReadTid are snapshots of the radio buttons taken on Read, so the reading
        /// thread and the TagRead handler see fixed values for the whole run.
        /// </summary>
        bool isMixRead = false;
        bool isReadTid = false;
        private int readMode = 0;
        /// <summary>
        /// The module type passed to Load. It selects which antenna panels and options exist and
        /// which inventory call startRead uses.
        /// </summary>
        private int module = 0;
        bool isReadEpc = false;
        /// <summary>
        /// Parallel lists: antTime[i] holds the dwell index chosen for antenna antList[i]. Both are
        /// rebuilt on each Read.
        /// </summary>
        List<int> antList = new List<int>();
        List<int> antTime = new List<int>();
        /// <summary>
        /// Set once the reading loop is about to run; Stop waits on asyncStoppedEvent only when
        /// this is true.
        /// </summary>
        bool isReading = false;

        public ucInvertery()
        {
            InitializeComponent();
            // The grid and the control's DataContext both bind to the same tagdata collection, so
            // adding a Tag shows a row at once.
            this.DataContext = tagdata;
            dgTagResult.ItemsSource = tagdata;
            initParam();
        }

        /// <summary>
        /// Fills the combo boxes and sets their default selections; it runs from the constructor
        /// before any reader is loaded.
        /// </summary>
        public void initParam()
        {
            //混合盘读参数
            List<string> ls = new List<string>();
            // Index order matters: startRead casts cbMixRegion.SelectedIndex straight to
            // Gen2.Bank, so Reserved=0, EPC=1, TID=2, USER=3.
            ls.Add("Reserved");
            ls.Add("EPC");
            ls.Add("TID");
            ls.Add("USER");
            cbMixRegion.ItemsSource = ls;
            cbMixRegion.SelectedIndex = 1;

            //盘点
            List<int> qlist = new List<int>();
            // Q values 0 to 15; startRead passes SelectedIndex as Q, and index equals value here,
            // so the default 4 means Q=4.
            for (int i = 0; i < 16; i++)
                qlist.Add(i);
            cbQ.ItemsSource = qlist;
            cbQ.SelectedIndex = 4;

            //选择参数
            List<string> selectlist = new List<string>();
            selectlist.Add("EPC");
            selectlist.Add("TID");
            selectlist.Add("USER");
            cbSelectBank.ItemsSource = selectlist;
            cbSelectBank.SelectedIndex = 0;

            List<string> sessionlist = new List<string>();
            sessionlist.Add("0");
            sessionlist.Add("1");
            sessionlist.Add("2"); 
            sessionlist.Add("3");
            // Index 4, "Auto", is sent to the reader as 0xFF by startRead.
            sessionlist.Add("Auto");
            cbSession.ItemsSource = sessionlist;
            cbSession.SelectedIndex = 1;

            List<string> targetlist = new List<string>();
            targetlist.Add("A");
            targetlist.Add("B");
            cbTarget.ItemsSource = targetlist;
            cbTarget.SelectedIndex = 0;

            List<string> scanlist = new List<string>();
            // Entries "0*100ms" to "255*100ms"; only the selected index is used, so the default
            // index 10 means 10*100ms.
            for (int i = 0; i < 256; i++)
                scanlist.Add(Convert.ToString(i) + "*100ms");
            cbScanTime.ItemsSource = scanlist;
            cbScanTime.SelectedIndex = 10;
            // One list instance serves the scan-time box and all sixteen antenna dwell boxes. Each
            // one defaults to index 10.
            cbAnt1Time.ItemsSource = scanlist;
            cbAnt1Time.SelectedIndex = 10;
            cbAnt2Time.ItemsSource = scanlist;
            cbAnt2Time.SelectedIndex = 10;
            cbAnt3Time.ItemsSource = scanlist;
            cbAnt3Time.SelectedIndex = 10;
            cbAnt4Time.ItemsSource = scanlist;
            cbAnt4Time.SelectedIndex = 10;
            cbAnt5Time.ItemsSource = scanlist;
            cbAnt5Time.SelectedIndex = 10;
            cbAnt6Time.ItemsSource = scanlist;
            cbAnt6Time.SelectedIndex = 10;
            cbAnt7Time.ItemsSource = scanlist;
            cbAnt7Time.SelectedIndex = 10;
            cbAnt8Time.ItemsSource = scanlist;
            cbAnt8Time.SelectedIndex = 10;
            cbAnt9Time.ItemsSource = scanlist;
            cbAnt9Time.SelectedIndex = 10;
            cbAnt10Time.ItemsSource = scanlist;
            cbAnt10Time.SelectedIndex = 10;
            cbAnt11Time.ItemsSource = scanlist;
            cbAnt11Time.SelectedIndex = 10;
            cbAnt12Time.ItemsSource = scanlist;
            cbAnt12Time.SelectedIndex = 10;
            cbAnt13Time.ItemsSource = scanlist;
            cbAnt13Time.SelectedIndex = 10;
            cbAnt14Time.ItemsSource = scanlist;
            cbAnt14Time.SelectedIndex = 10;
            cbAnt15Time.ItemsSource = scanlist;
            cbAnt15Time.SelectedIndex = 10;
            cbAnt16Time.ItemsSource = scanlist;
            cbAnt16Time.SelectedIndex = 10;
            // The session default here is index 1, so cbSession ends up enabled.
            if (cbSession.SelectedIndex == 4)
                cbSession.IsEnabled = false;
            else
                cbSession.IsEnabled = true;
        }

        /// <summary>
        /// Stores the module type and shows, hides, enables or disables the antenna and mode
        /// controls to match it. Type 32 shows antennas 1–4, type 38 shows 1–8, type 39 shows 1–16,
        /// type 33 hides the antenna box, and any other type also disables TID, mixed reading and
        /// filtering.
        /// </summary>
        public void Load(SReader reader, int type)
        {
            module = type;
            if (32 == type)
            {
                gbAnt.Visibility = Visibility.Visible;
                tpAnt5.Visibility = Visibility.Hidden;
                tpAnt6.Visibility = Visibility.Hidden;
                tpAnt7.Visibility = Visibility.Hidden;
                tpAnt8.Visibility = Visibility.Hidden;
                tpAnt9.Visibility = Visibility.Hidden;
                tpAnt10.Visibility = Visibility.Hidden;
                tpAnt11.Visibility = Visibility.Hidden;
                tpAnt12.Visibility = Visibility.Hidden;
                tpAnt13.Visibility = Visibility.Hidden;
                tpAnt14.Visibility = Visibility.Hidden;
                tpAnt15.Visibility = Visibility.Hidden;
                tpAnt16.Visibility = Visibility.Hidden;
                rbTidRead.IsEnabled = true;
                rbMixRead.IsEnabled = true;
                gbMixIntervetry.IsEnabled = true;
                gbFilter.IsEnabled = true;
            }
            else if (38 == type)
            {
                rbTidRead.IsEnabled = true;
                rbMixRead.IsEnabled = true;
                gbMixIntervetry.IsEnabled = true;
                gbFilter.IsEnabled = true;
                gbAnt.Visibility = Visibility.Visible;
                tpAnt5.Visibility = Visibility.Visible;
                tpAnt6.Visibility = Visibility.Visible;
                tpAnt7.Visibility = Visibility.Visible;
                tpAnt8.Visibility = Visibility.Visible;
                tpAnt9.Visibility = Visibility.Hidden;
                tpAnt10.Visibility = Visibility.Hidden;
                tpAnt11.Visibility = Visibility.Hidden;
                tpAnt12.Visibility = Visibility.Hidden;
                tpAnt13.Visibility = Visibility.Hidden;
                tpAnt14.Visibility = Visibility.Hidden;
                tpAnt15.Visibility = Visibility.Hidden;
                tpAnt16.Visibility = Visibility.Hidden;
            }
            else if (39 == type)
            {
                rbTidRead.IsEnabled = true;
                rbMixRead.IsEnabled = true;
                gbMixIntervetry.IsEnabled = true;
                gbFilter.IsEnabled = true;
                gbAnt.Visibility = Visibility.Visible;
                tpAnt5.Visibility = Visibility.Visible;
                tpAnt6.Visibility = Visibility.Visible;
                tpAnt7.Visibility = Visibility.Visible;
                tpAnt8.Visibility = Visibility.Visible;
                tpAnt9.Visibility = Visibility.Visible;
                tpAnt10.Visibility = Visibility.Visible;
                tpAnt11.Visibility = Visibility.Visible;
                tpAnt12.Visibility = Visibility.Visible;
                tpAnt13.Visibility = Visibility.Visible;
                tpAnt14.Visibility = Visibility.Visible;
                tpAnt15.Visibility = Visibility.Visible;
                tpAnt16.Visibility = Visibility.Visible;
            }
            else if (33 == type)
            {
                gbAnt.Visibility = Visibility.Hidden;
                rbTidRead.IsEnabled = true;
                rbMixRead.IsEnabled = true;
                gbMixIntervetry.IsEnabled = true;
                gbFilter.IsEnabled = true;
            }
            else
            {
                // For any type not listed, the TID, mixed and filter options are switched off, so
                // only plain EPC reading can be chosen.
                gbAnt.Visibility = Visibility.Hidden;
                rbTidRead.IsEnabled = false;
                rbMixRead.IsEnabled = false;
                gbMixIntervetry.IsEnabled = false;
                gbFilter.IsEnabled = false;
            }

            this.reader = reader;
            try
            {
                // The antenna mask is read from the device only on the first Load with a non-null
                // reader. Later Loads keep the current checkbox states.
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

        /**
         * 是否选择了现存读卡模式
         * */
        private void getReadMode()
        {
            try
            {
                // Errors are reported in a message box and readMode keeps its previous value.
                readMode = reader.GetReadMode();      
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /**
         * 选择现存读卡时，获取当前已经选择的天线
         * */
        private void getAnt()
        {
            // Bits 0 to 3 of ReaderInfo.Ant map to antennas 1 to 4. For example, Ant = 0x05 checks
            // antennas 1 and 3 and clears 2 and 4.
            ReaderInfo ri = reader.GetReaderInfo();
            int ant = ri.Ant;
            if ((ant & 0x01) != 0)
                cbmAnt1.IsChecked=true;
            else
                cbmAnt1.IsChecked = false;

            if ((ant & 0x02) != 0)
                cbmAnt2.IsChecked=true;
            else
                cbmAnt2.IsChecked = false;

            if ((ant & 0x04) != 0)
                cbmAnt3.IsChecked = true;
            else
                cbmAnt3.IsChecked = false;

            if ((ant & 0x08) != 0)
                cbmAnt4.IsChecked = true;
            else
                cbmAnt4.IsChecked = false;            
        }

        /// <summary>
        /// Turns a hex string into bytes two digits at a time after removing spaces. For example,
        /// "0A FF" becomes {0x0A, 0xFF}.
        /// </summary>
        public static byte[] HexStringToByteArray(string s)
        {
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }

        private void startRead()
        {
            int q= 4, session =1,scanTime=20;
            Gen2.InventryValue iv = null;
            Gen2.EmbedTagOp ito = null;
            int ant_index = 0;
            int readAdr = 0;
            int readlen = 0;
            int passWord=0;
            Gen2.Bank bank = Gen2.Bank.EPC;
            Gen2.Select select = null;
            int target = 0;
            // A fresh unsignalled event for each run, so Stop waits on this run's thread rather
            // than on a signal left from an earlier run.
            asyncStoppedEvent = new ManualResetEvent(false);  //每启动一个线程就生成一个新的事件
            try{
            //获取参数必须在该线程中获取，否则出现交叉访问问题；Invoke 等参数取完再开始读卡，取参数出错时由下面的 catch 处理
            this.Dispatcher.Invoke(new ThreadStart(delegate
            {
                q = cbQ.SelectedIndex;
                session = cbSession.SelectedIndex;
                // Index 4 ("Auto") is sent as session 0xFF; indices 0 to 3 are sent as the session
                // number itself.
                if (4 == session) session = 0xFF;
                scanTime = cbScanTime.SelectedIndex;
                target = cbTarget.SelectedIndex;
                if (isMixRead)
                {
                    // Mixed reading reads the selected bank from word address tbMixAddr for
                    // tbMixLength words, using the password parsed as hex; "12AB", for instance,
                    // gives 4779.
                    bank = (Gen2.Bank)cbMixRegion.SelectedIndex;
                    readAdr = Convert.ToInt32(tbMixAddr.Text);
                    readlen = Convert.ToInt32(tbMixLength.Text);
                    passWord = Convert.ToInt32(tbMixPassword.Text, 16);
                }
                // TID reading uses only address and length; the bank and password keep their
                // defaults.
                if (isReadTid)
                {
                    readAdr = Convert.ToInt32(tbMixAddr.Text);
                    readlen = Convert.ToInt32(tbMixLength.Text);
                }
                // When the filter box is checked, a Gen2.Select is built from bank, address,
                // length and hex mask data and passed to every inventory call. Otherwise select
                // stays null.
                if (cbSelect.IsChecked.Value)
                {
                    Gen2.Bank b = (Gen2.Bank)(cbSelectBank.SelectedIndex + 1); //选择时 bank为2~4, Gen2.Bank 中枚举为1~3
                    int selAddr = Convert.ToInt32(tbSelectAddr.Text);
                    int selLen = Convert.ToInt32(tbSelectLen.Text);
                    string temp = tbSelectData.Text.Replace(" ", "");
                    // Spaces are dropped, then an odd-length hex string is padded on the right with
                    // "0". For example, "AB C" becomes "ABC0", which is the two bytes AB C0.
                    if (temp.Length % 2 != 0)
                        temp += "0";
                    byte[] seldata = HexStringToByteArray(temp);
                    select = new Gen2.Select(b, selAddr, selLen, seldata);
                }
            }), null);
            Thread.Sleep(20);
            // Set after the settings were read without error, so an exception during setup leaves
            // isReading false and Stop will not wait on the event.
            isReading = true;
            // Each pass makes one blocking inventory call. Clearing isRead in Stop ends the loop
            // only after the current call returns.
            while (isRead)
            {
                // Module 16 uses the plain Q/session inventory with no antenna, dwell time or
                // select filter.
                if (module == 16)
                {
                    iv = new Gen2.InventryValue(q,session);
                    reader.Inventry(iv, null);
                }
                else
                {
                    int ant = 0;
                    int t = 10;
                    // Round-robin over the chosen antennas. With antList {1,3} and antTime {10,5},
                    // the passes use antenna 1 with t=10, then 3 with t=5, then 1 again, and so
                    // on.
                    if (antList.Count != 0)
                    {
                        // Wraps the index before it is used, so the post-increment below never
                        // reads past the end of the list.
                        if (ant_index >= antList.Count)
                            ant_index = 0;
                        ant = antList[ant_index];
                        t = antTime[ant_index++];
                    }
                    else
                    {
                        // Used when no antennas were collected, which Read allows only for modules
                        // 16 and 33: antenna 1 with dwell 10.
                        ant = 1;
                        t = 10;
                    }
                    
                    if (isMixRead)
                    {
                        // Mixed mode returns both EPC and bank data in one call. The results
                        // arrive through the TagRead event, not through the return value.
                        ito = new Gen2.EmbedTagOp(q,session,bank, readAdr, readlen, passWord, true, target, ant, t);
                        reader.Inventry_mix(ito, select);
                    }
                    else if (isReadTid)
                    {
                        // TID mode reads readlen words from readAdr; the grid's EPC column is
                        // relabelled "Tid" on Read for this case.
                        iv = new Gen2.InventryValue(true, readAdr, readlen, true, target, ant, t, q, session);
                        reader.Inventry(iv, select);
                    }
                    else
                    {
                        iv = new Gen2.InventryValue(true, target, ant, t,q,session);
                        reader.Inventry(iv, select);
                    }  
                }
            }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error:"+ex.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                // Clears isReading and signals the event so that a later Stop neither blocks nor
                // waits for a loop that has ended.
                isReading = false;
                asyncStoppedEvent.Set();
                return;
            }

             // Signals Stop that the loop has ended, so it can unsubscribe from TagRead safely.
             asyncStoppedEvent.Set();
        }

        public void readTimeTick(Object sender)
        {
            // Timer callbacks run on a pool thread, so the counter and text box are updated
            // through the Dispatcher. The count grows by 50 per tick; after 2 seconds the box
            // shows about 2000.
            this.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                time += 50;
                tbReadTime.Text = time.ToString();
            }), null);
        }
        private void btnInvertry_Click(object sender, RoutedEventArgs e)
        {
            //判断是否有读写器被选中。在读写器已经被选中的前提下，才能进行其他操作
            if (reader == null)
            {
                MessageBox.Show("Device is not connected");
                return;
            }
            // The button caption doubles as the state: "Read" starts a run and "Stop" ends one.
            if (btnInvertry.Content.Equals("Read"))
            {
                isMixRead = rbMixRead.IsChecked.Value;
                if (isMixRead)
                    dgData.Visibility = Visibility.Visible;
                else
                    dgData.Visibility = Visibility.Hidden;
                isReadTid = rbTidRead.IsChecked.Value;
                if (isReadTid)
                    dgEpc.Header = "Tid";
                else
                    dgEpc.Header = "EPC";
                isReadEpc = rbEpcRead.IsChecked.Value;
                // The antenna lists are rebuilt from the checkboxes at each start, in antenna
                // order, with each antenna's dwell index at the same position.
                antList.Clear();
                antTime.Clear();
                // Antennas 1–4 are collected for types 32, 38 and 39; 5–8 for 38 and 39; 9–16 only
                // for 39, matching the panels Load shows.
                if ((32 == module) || (38 == module) || 39 == module)
                {
                    if (cbmAnt1.IsChecked.Value)
                    {
                        antList.Add(1);
                        antTime.Add(cbAnt1Time.SelectedIndex);
                    }
                    if (cbmAnt2.IsChecked.Value)
                    {
                        antList.Add(2);
                        antTime.Add(cbAnt2Time.SelectedIndex);
                    }
                    if (cbmAnt3.IsChecked.Value)
                    {
                        antList.Add(3);
                        antTime.Add(cbAnt3Time.SelectedIndex);
                    }
                    if (cbmAnt4.IsChecked.Value)
                    {
                        antList.Add(4);
                        antTime.Add(cbAnt4Time.SelectedIndex);
                    }
                }
                if ((38 == module) || (39 == module))
                {
                    if (cbmAnt5.IsChecked.Value)
                    {
                        antList.Add(5);
                        antTime.Add(cbAnt5Time.SelectedIndex);
                    }
                    if (cbmAnt6.IsChecked.Value)
                    {
                        antList.Add(6);
                        antTime.Add(cbAnt6Time.SelectedIndex);
                    }
                    if (cbmAnt7.IsChecked.Value)
                    {
                        antList.Add(7);
                        antTime.Add(cbAnt7Time.SelectedIndex);
                    }
                    if (cbmAnt8.IsChecked.Value)
                    {
                        antList.Add(8);
                        antTime.Add(cbAnt8Time.SelectedIndex);
                    }
                }
                if (39 == module)
                {
                    if (cbmAnt9.IsChecked.Value)
                    {
                        antList.Add(9);
                        antTime.Add(cbAnt9Time.SelectedIndex);
                    }
                    if (cbmAnt10.IsChecked.Value)
                    {
                        antList.Add(10);
                        antTime.Add(cbAnt10Time.SelectedIndex);
                    }
                    if (cbmAnt11.IsChecked.Value)
                    {
                        antList.Add(11);
                        antTime.Add(cbAnt11Time.SelectedIndex);
                    }
                    if (cbmAnt12.IsChecked.Value)
                    {
                        antList.Add(12);
                        antTime.Add(cbAnt12Time.SelectedIndex);
                    }
                    if (cbmAnt13.IsChecked.Value)
                    {
                        antList.Add(13);
                        antTime.Add(cbAnt13Time.SelectedIndex);
                    }
                    if (cbmAnt14.IsChecked.Value)
                    {
                        antList.Add(14);
                        antTime.Add(cbAnt14Time.SelectedIndex);
                    }
                    if (cbmAnt15.IsChecked.Value)
                    {
                        antList.Add(15);
                        antTime.Add(cbAnt15Time.SelectedIndex);
                    }
                    if (cbmAnt16.IsChecked.Value)
                    {
                        antList.Add(16);
                        antTime.Add(cbAnt16Time.SelectedIndex);
                    }
                }
                
                // Modules 16 and 33 may run without antennas. Any other type with nothing
                // collected, including a type other than 32, 38 or 39, stops here.
                if (antList.Count == 0 && (16 != module) && (33 != module))
                {
                    MessageBox.Show("Please select the antenna", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                // The handler is attached before the thread starts, so tags from the first
                // inventory call are not missed.
                reader.TagRead += TagRead;
                isRead = true;

                // isRead is already true, so the loop in startRead runs as soon as the thread
                // enters it. A background thread does not keep the process alive.
                thread = new Thread(new ThreadStart(startRead));
                thread.IsBackground = true;
                thread.Start();       //线程启动是判断isRead 是true 还是false ,注意不要与进入函数体之后的位置搞混

                threadingTimer = new System.Threading.Timer(this.readTimeTick, null, 0, 50);    //50ms
                
                btnInvertry.Content = "Stop";
                isStart = true;
                // The settings groups stay locked while reading, because startRead took its copy
                // of them only once at start.
                gbReadType.IsEnabled = false;
                gbParam.IsEnabled = false;
                gbAnt.IsEnabled = false;
                if (ChangeControlEvent != null)
                    ChangeControlEvent(true);
            }
            else{
                try
                {
                    // Ends the loop; the wait below blocks the UI thread until the current
                    // inventory call returns and the thread signals.
                    isRead = false;
                    if (isReading)
                        asyncStoppedEvent.WaitOne();  //等待读取线程执行完毕
                    // Removed only after the thread has stopped, so no more tags are handed to the
                    // handler after Stop.
                    reader.TagRead -= TagRead;
                }
                catch (Exception)
                {
                    
                }
                finally
                {
                    // In finally, so the timer is disposed and the controls are unlocked even if
                    // the wait or the unsubscribe throws.
                    threadingTimer.Dispose();

                    btnInvertry.Content = "Read";
                    Console.WriteLine("停止读卡");
                    isStart = false;
                    gbReadType.IsEnabled = true;
                    gbParam.IsEnabled = true;
                    gbAnt.IsEnabled = true;
                    if (ChangeControlEvent != null)
                        ChangeControlEvent(false);

                }
            }
        }

        private void btnClear_Click(object sender, RoutedEventArgs e)
        {
            // Resets counters, the EPC index and the rows together, so numbering starts again at
            // 1. Clearing only tagdata would let a known EPC reach the update branch and find no
            // row.
            time = 0; tbReadTime.Text = "0";
            tagNumber = 0; total = 0;
            tbTagTotal.Text = "0"; tbCount.Text = "0";
            epcIndex.Clear();
            tagdata.Clear();
        }
        
        public void TagRead(object sender, TagReadDataEventArgs e)
        {
            // The values are copied on the reader's calling thread; the collection is changed
            // later on the UI thread through BeginInvoke.
            string epc = e.TagData.EpcString;
            int ant = e.TagData.Ant;
            int rssi = e.TagData.Rssi;
            string data = e.TagData.DataString;
  
            this.Dispatcher.BeginInvoke(new ThreadStart(delegate
            {
                // First sighting of an EPC: add it to the index and add a row numbered by
                // tagNumber with Count 1. Reads of A, B, A give tagNumber 2, total 3 and Count 2
                // on row A.
                if (!epcIndex.ContainsKey(epc))
                {
                    epcIndex.Add(epc, e.TagData);
                    tagNumber++;

                    // Only mixed mode fills the Data column; the other modes leave it unset.
                    if (isMixRead)
                        tagdata.Add(new Tag
                        {
                            Id = tagNumber,
                            Epc = epc,
                            Ant = ant,
                            Data = data,
                            Rssi = rssi,
                            Count = 1,
                        });
                    else
                        tagdata.Add(new Tag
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
                    // Repeat sighting: a linear search updates every row whose EPC matches with
                    // the latest RSSI and antenna and adds one to its count.
                    for (int i = 0; i < tagdata.Count; i++)
                    {
                        if (Object.Equals(tagdata[i].Epc, epc))
                        {
                            tagdata[i].Rssi = rssi;
                            tagdata[i].Count += 1;
                            tagdata[i].Ant = ant;
                            if (isMixRead)
                                tagdata[i].Data = data;
                        }
                    }
                }
                // Counts every read, repeats included, unlike tagNumber, which counts distinct
                // EPCs.
                total++;
                tbCount.Text = total.ToString();           
                
            }), null);
        }

        public void ReadException(object sender, ReaderExceptionEventArgs e)
        {
            // Only writes the message to the console.
            Console.WriteLine("ReadException:" + e.Message);
        }

        /// <summary>
        /// Enables the inputs each mode uses in startRead: EPC uses none, TID uses address and
        /// length, and mixed reading adds password and bank.
        /// </summary>
        private void rbEpcRead_Click(object sender, RoutedEventArgs e)
        {
            if (rbEpcRead.IsChecked.Value)
            {
                tbMixAddr.IsEnabled = false;
                tbMixLength.IsEnabled = false;
                tbMixPassword.IsEnabled = false;
                cbMixRegion.IsEnabled = false;
            }
            
            if (rbTidRead.IsChecked.Value)
            {                
                tbMixAddr.IsEnabled = true;
                tbMixLength.IsEnabled = true;
                tbMixPassword.IsEnabled = false;
                cbMixRegion.IsEnabled = false;
            }
            if (rbMixRead.IsChecked.Value)
            {                
                tbMixAddr.IsEnabled = true;
                tbMixLength.IsEnabled = true;
                tbMixPassword.IsEnabled = true;
                cbMixRegion.IsEnabled = true;
            }
        }

        private void cbSession_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With session "Auto" (index 4) the scan-time box is disabled; any other session
            // enables it.
            if (4 == cbSession.SelectedIndex)
                cbScanTime.IsEnabled = false;
            else
                cbScanTime.IsEnabled = true;
        }
    }
}
