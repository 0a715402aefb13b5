/*
 * Writes tag memory and sets lock protection through an SReader handed in by Load. Reading a
 * single EPC fills tbEPC, which then picks the tag for EPC-targeted writes and for locking; a
 * memory write can instead pick tags by a Select mask built from the mask fields. For EPC-bank
 * writes, a PC word is computed from the new data length whenever the data or the PC box changes,
 * shown in lbPc, and put in front of the data at write time. Hex text becomes bytes through
 * HexStringToByteArray, and any parse or reader error is shown in a message box.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using SReaderAPI.Gen2;
using SReaderAPI;

namespace SReaderWPF
{
    /// <summary>
    /// Interaction logic for ucWriteTag.xaml
    /// </summary>
    public partial class ucWriteTag : UserControl
    {
        /// <summary>
        /// Null until Load is called; the button handlers use it inside try blocks, so a click
        /// before Load ends as an error message box.
        /// </summary>
        private SReader reader = null;
        public ucWriteTag()
        {
            InitializeComponent();
            // init data memory
            List<String> regionItems = new List<string>();
            // Order matters: btnWrite_Click casts the selected index straight to Bank, and index 1
            // (EPC) is the one the PC logic checks.
            regionItems.Add("Reserved");
            regionItems.Add("EPC");
            regionItems.Add("TID");
            regionItems.Add("USER");
            cbRegion.ItemsSource = regionItems;
            cbRegion.SelectedIndex = 1;
            // init mask data
            List<String> maskRegionItems = new List<string>();
            // Reserved is left out here, so btnWrite_Click adds 1 to this index to reach the
            // matching Bank value.
            maskRegionItems.Add("EPC");
            maskRegionItems.Add("TID");
            maskRegionItems.Add("USER");
            // init lock tag
            List<String> setprotectItems = new List<string>();
            // btnSetProtect_Click passes the index as the lock type, so this order is the order of
            // those values.
            setprotectItems.Add("Unlock");
            setprotectItems.Add("Unlock Forever");
            setprotectItems.Add("Lock");
            setprotectItems.Add("Lock Forever");
            cbsetprotect.ItemsSource = setprotectItems;
            cbsetprotect.SelectedIndex = 0;
            cbMaskRegion.ItemsSource = maskRegionItems;
            cbMaskRegion.SelectedIndex = 0;
            
            // Targets writes by EPC by default; RadioButton_Checked enables one input panel and
            // disables the other.
            rbEPC.IsChecked = true;
        }

        /// <summary>
        /// Only stores the reader; the window calls this each time the tab is focused or picked
        /// from the menu.
        /// </summary>
        public void Load(SReader reader)
        {
            this.reader = reader;
        }

        private void btr_Click(object sender, RoutedEventArgs e)
        {
            
        }

        private void btnReadTag_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // The returned EPC fills tbEPC, the field that EPC-targeted writes and locking
                // read back.
                var EPC = reader.ReadSingleEPC();
                tbEPC.Text = EPC.EpcString;

            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            if (rbEPC.IsChecked.Value)
            {
                tpEpc.IsEnabled = true;
                tpMaskData.IsEnabled = false;
                
            }
            if (rbMaskData.IsChecked.Value)
            {
                tpEpc.IsEnabled = false;
                tpMaskData.IsEnabled = true;
                
                
            }
        }

        private void btnWriteEPC_Click(object sender, RoutedEventArgs e)
        {
            // The access password must be exactly eight characters, which are later parsed as a
            // 32-bit hex value.
            if (tbPassWord.Text.Length != 8)
            {
                MessageBox.Show("Wrong length", "Error");
                return;
            }
            // The EPC must be whole 16-bit words, four hex digits each, with at least one word.
            if ((tbEpc.Text.Length % 4 != 0) || (tbEpc.Text.Length == 0))
            {
                MessageBox.Show("Wrong length", "Error");
                return;
            }
            try
            {
                // exe write epc with pc
                byte epcLength = Convert.ToByte(tbEpc.Text.Length / 2);
                // WriteData gets the length in words: 24 hex digits give epcLength 12 bytes, and
                // 12 / 2 = 6 words.
                byte[] data = HexStringToByteArray(tbEpc.Text);
                Console.WriteLine("length:" + epcLength);
                Console.WriteLine("length11:" + data.Length);
                // Base-16 parsing reads the eight digits as a 32-bit two's-complement value, so
                // FFFFFFFF becomes -1.
                int accessPWD = Convert.ToInt32(tbPassWord.Text, 16);
                WriteData message = new WriteData(epcLength/2, data, accessPWD);
                reader.WriteEPC(message);
                MessageBox.Show("Success", "SReader", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }

        }
        /// <summary>
        /// Spaces are stripped, then each pair of hex digits becomes one byte, so "AB 12" gives
        /// {0xAB, 0x12}. An odd digit count throws when the last lone digit is read, and non-hex
        /// text throws FormatException.
        /// </summary>
        public static byte[] HexStringToByteArray(String s)
        {
            s = s.Replace(" ", "");
            byte[] buffer = new byte[s.Length / 2];
            for (int i = 0; i < s.Length; i += 2)
                buffer[i / 2] = Convert.ToByte(s.Substring(i, 2), 16);
            return buffer;
        }
        /// <summary>
        /// Each byte becomes two hex digits, zero-padded and uppercased with no separators, so
        /// {0x0A, 0xFF} gives "0AFF".
        /// </summary>
        public static String ByteArrayToHexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 3);
            foreach (byte b in data)
                sb.Append(Convert.ToString(b, 16).PadLeft(2, '0'));
            return sb.ToString().ToUpper();
        }

        private void btnWrite_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // All fields are parsed before any branch, so bad text reaches the outer catch
                // before the reader is called.
                Bank bank = (Bank)cbRegion.SelectedIndex;
                int addr = Convert.ToInt32(tbWriteAddr.Text);
                int wlength = Convert.ToInt32(tbWriteLength.Text);
                byte[] data = HexStringToByteArray(tbNewData.Text);
                Console.WriteLine("len1" + wlength);
                Console.WriteLine("len2" + data.Length);
                int accessPWD = Convert.ToInt32(tbWritePassWord.Text, 16);
                // With PC checked on the EPC bank, the write starts at word 1, where the PC sits
                // ahead of the EPC, grows by one word, and puts lbPc's four digits before the
                // data. For example, 6 words become 7 words written from word 1; tbWriteAddr is
                // still parsed above, so it must hold a number.
                if (cbPc.IsChecked.Value && (1 == cbRegion.SelectedIndex))
                {
                    addr = 1;
                    wlength += 1;
                    data = HexStringToByteArray((lbPc.Content as string) + tbNewData.Text);
                    for (int i = 0; i < data.Length; i++)
                        Console.Write(data[i].ToString("X2"));
                    Console.WriteLine("");
                }
                WriteData wMessage = new WriteData(bank, addr, wlength, data, accessPWD);
                // EPC mode picks the tag by the bytes in tbEPC and passes no Select.
                if (rbEPC.IsChecked.Value)
                {
                    if (tbEPC.Text == "")
                    {
                        MessageBox.Show("Wrong epc", "Error");
                        return;
                    }
                    byte[] epc = HexStringToByteArray(tbEPC.Text);
                    try
                    {
                        reader.WriteMemory(epc, wMessage, null);
                        MessageBox.Show("Success", "SReader", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                    }

                }
                else
                {
                    // Mask mode passes no EPC; the Select built from bank, bit pointer, length and
                    // mask bytes chooses the tags to write.
                    Bank maskBank = (Bank)(cbMaskRegion.SelectedIndex + 1);
                    int maskPointer = Convert.ToInt32(tbMaskAdr.Text);
                    int maskLength = Convert.ToInt32(tbMaskLen.Text);
                    byte[] maskData = HexStringToByteArray(tbMaskData.Text);
                    try
                    {
                        Select selectTemp=new Select(maskBank,maskPointer,maskLength,maskData);
                        reader.WriteMemory(null, wMessage, selectTemp);
                        MessageBox.Show("Success", "SReader", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                    catch (Exception exc)
                    {
                        MessageBox.Show(exc.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Computes the PC when the box is ticked, so lbPc is ready before tbNewData changes; if
        /// the data is not whole words, lbPc keeps its previous content.
        /// </summary>
        private void cbPc_Checked(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("#############");
            if (cbPc.IsChecked.Value)
            {
                // calc specific PC value
                int length = tbNewData.Text.Length;
                int iConvert=0;
                if (0 == (length % 4))
                {
                    // Four hex digits make one 16-bit word, so length / 4 is the data length in
                    // words. Shifting left by 3 and appending "00" places it in the high bits of a
                    // 16-bit PC: 24 digits give 6, then 0x30, then "3000".
                    iConvert = length / 4;//get length of epc the unit is (byte)
                    iConvert = (iConvert & 0x3f) << 3;//set specific bit
                    // Convert.ToString yields lowercase hex, which HexStringToByteArray accepts
                    // when lbPc is prepended.
                    lbPc.Content = Convert.ToString(iConvert, 16).PadLeft(2, '0') + "00";
                }
                tbWriteAddr.IsEnabled = false;
            }
            else
            {
                tbWriteAddr.IsEnabled = true;
            }
        }

        private void tbNewData_TextChanged(object sender, TextChangedEventArgs e)
        {
            // calc specific PC value
            int iConvert=0;
            int length = tbNewData.Text.Length;
            // Recomputes the PC on each edit, but only while PC is checked and EPC is the selected
            // bank; partial words leave lbPc unchanged.
            if (cbPc.IsChecked.Value && (1 == cbRegion.SelectedIndex))
            {
                if (0 == (length % 4))
                {
                    iConvert = length / 4;//get length of epc the unit is (byte)
                    iConvert = (iConvert & 0x3f) << 3;//set specific bit
                    lbPc.Content = Convert.ToString(iConvert, 16).PadLeft(2, '0') + "00";
                }
            }
        }

        private void cbRegion_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // PC is offered only for the EPC bank; disabling cbPc keeps its checked state, but
            // btnWrite_Click also tests the bank before adding the PC.
            if (1 == cbRegion.SelectedIndex)
            {
                cbPc.IsEnabled = true;
            }
            else
            {
                cbPc.IsEnabled = false;
            }
        }

        private void btnSetProtect_Click(object sender, RoutedEventArgs e)
        {
            // The tag is addressed by the EPC in tbEPC, so one must be read or typed first.
            if (tbEPC.Text == "")
            {
                MessageBox.Show("Wrong epc", "Error");
                return;
            }
            try
            {
                byte[] epc = HexStringToByteArray(tbEPC.Text);
                // If no lock-bank radio button is checked, Kill is used.
                LockBank lockbank=LockBank.Kill;
                if (rbKill.IsChecked.Value)
                {
                    lockbank = LockBank.Kill;
                }
                else if (rbAccess.IsChecked.Value)
                {
                    lockbank = LockBank.Access;
                }
                else if (rbEpc.IsChecked.Value)
                {
                    lockbank = LockBank.Epc;
                }
                else if (rbUser.IsChecked.Value)
                {
                    lockbank = LockBank.UserMemory;
                }
                // Passes the list index straight through: 0 Unlock, 1 Unlock Forever, 2 Lock, 3
                // Lock Forever.
                int lockType = cbsetprotect.SelectedIndex;
                // Converting to bytes first makes an odd-length or non-hex password throw here,
                // before the reader is called.
                byte[] acc = HexStringToByteArray(tbAccessPass.Text);
                // byte to int
                int accessPass = Convert.ToInt32(tbAccessPass.Text, 16);
                Console.WriteLine("acc:" + accessPass);
                // No Select is passed, so the EPC bytes alone choose the tag.
                reader.LockTag(lockbank, lockType, accessPass, epc, null);
                MessageBox.Show("Success", "SReader", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message, "SReader", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
