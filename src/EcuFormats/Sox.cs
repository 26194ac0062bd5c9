using System.Collections.Generic;
using System.Linq;

namespace EcuFormats.Sox
{
    /// <summary>
    /// One flash zone of a SOX firmware: its bytes, how many have been sent and its state.
    /// </summary>
    public class FlashZone
    {
        public enum FlashStatus
        {
            READY,
            IN_ERASE,
            DONE
        }

        public byte[] Data;
        public int Sent;
        public FlashStatus Status = FlashStatus.READY;

        public FlashZone(byte[] data)
        {
            Data = data;
            Sent = FirstData.Length;
        }

        /// <summary>
        /// The zone's first 5 bytes, sent with the write command.
        /// </summary>
        public byte[] FirstData
        {
            get { return Data.Take(5).ToArray(); }
        }
    }

    //--------------------

    /// <summary>
    /// A SOX firmware: two flash zones and named parts.
    /// </summary>
    public class SoxFirmware
    {
        public FlashZone Zone1;
        public FlashZone Zone2;
        public Dictionary<string, object> Parts = new Dictionary<string, object>();

        public object GetRaw(string name)
        {
            return Parts[name];
        }

        public byte[] GetData(string name)
        {
            return (byte[])Parts[name];
        }
    }
}
