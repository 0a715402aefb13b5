/*
 * Holds one tag's read record (id, EPC, signal strength, read count, antenna, operation data) as
 * bindable properties. Every setter stores the value and then raises PropertyChanged with that
 * property's name, so WPF bindings refresh. The event fires on each assignment, even when the new
 * value equals the old one.
 */
using System;
using System.ComponentModel;

namespace SReaderWPF
{
    public class Tag : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields are written only through the property setters below; writing a field
        /// directly would update the value without notifying bindings.
        /// </summary>
        private int id;
        private String epc;         //EPC号
        private int rssi;           //信号强度
        /// <summary>
        /// Holds the whole count: callers set the total, nothing here increments it.
        /// </summary>
        private int count;          //标签读取次数
        private int ant;            //标签读取天线
        private string data;        //操作数据

        //定义绑定事件
        public event PropertyChangedEventHandler PropertyChanged;

        public int Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
                // The null check skips raising the event when nothing has subscribed, such as
                // before the object is bound.
                if (PropertyChanged != null)
                {
                    // The string must match the property name exactly, or a binding to Id will not
                    // refresh.
                    PropertyChanged(this, new PropertyChangedEventArgs("Id"));
                }
            } 
        }

        public String Epc
        {
            get
            {
                return epc;
            }
            set
            {
                epc = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Epc"));
                }
            }
        }

        public int Ant
        {
            get
            {
                return ant;
            }
            set
            {
                ant = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Ant"));
                }
            }
        }
        
        public int Rssi
        {
            get
            {
                return rssi;
            }
            set
            {
                rssi = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Rssi"));
                }
            }
        }

        public int Count
        {
            get
            {
                return count;
            }
            set
            {
                count = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Count"));
                }
            }
        }

        /// <summary>
        /// May be null until first assigned, because no default is set.
        /// </summary>
        public string Data
        {
            get
            {
                return data;
            }
            set
            {
                data = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("Data"));
                }
            }
        }

    }
}
