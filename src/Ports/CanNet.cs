using System;
using System.Collections.Generic;

namespace elviZoPorts.CAN
{
    /// <summary>
    /// The tables read from and written to the unit, shared by the tasks.
    /// </summary>
    public static class CanNet
    {
        public static MainTableSet msmainSet = new MainTableSet();
        public static TableSet msio_iSet = new TableSet();
        public static TableSet msdionSet = new TableSet();
        public static ExtendSys msExtendSys = new ExtendSys();

        public static List<uint> msioana0 = new List<uint>();
        public static List<uint> msioana1 = new List<uint>();
        public static List<uint> msioana2 = new List<uint>();
        public static List<uint> msioana3 = new List<uint>();
    }

    //--------------------

    /// <summary>
    /// One table as raw bytes.
    /// </summary>
    public class TableSet
    {
        public List<byte> RawData = new List<byte>();

        public void setRawData(List<byte> raw)
        {
            RawData = new List<byte>(raw);
        }
    }

    public class MainTableSet : TableSet
    {
        /// <summary>
        /// The SOF boot key: the long at bytes 4..11 of the main table.
        /// </summary>
        public long x04_BootKey_0
        {
            get { return BitConverter.ToInt64(RawData.ToArray(), 4); }
        }
    }

    //--------------------

    /// <summary>
    /// The unit's reply to the software-state request.
    /// </summary>
    public class ExtendSys
    {
        public byte[] RawData = new byte[0];

        public void setRawData(byte[] raw)
        {
            RawData = (byte[])raw.Clone();
        }

        public bool work_in_boot
        {
            get { return RawData[3] != 0; }
        }
    }
}
