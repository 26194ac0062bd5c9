using System;
using System.Linq;

namespace elviZoPorts.CANFormat
{
    /// <summary>
    /// One CAN frame: its identifier, its bytes and whether the identifier is extended (29 bits).
    /// </summary>
    public class CanMsgTypeDef
    {
        public int can_id;
        public byte[] data;
        public UInt32 data_start = 0;
        public bool ext_frame = false;

        public CanMsgTypeDef(int id, byte[] data)
        {
            this.can_id = id;
            this.data = data;
        }

        //--------------------

        /// <summary>
        /// The bytes that go on the bus: data from data_start on.
        /// </summary>
        public byte[] FrameData
        {
            get { return data.Skip((int)data_start).ToArray(); }
        }

        //--------------------

        /// <summary>
        /// The identifier a node listens on.
        /// </summary>
        public static int RX_BOOT_NONLOADER(int nodeid)
        {
            return 0x600 + nodeid;
        }

        /// <summary>
        /// The identifier a node answers on.
        /// </summary>
        public static int TX_BOOT_NONLOADER(int nodeid)
        {
            return 0x580 + nodeid;
        }

        public static CanMsgTypeDef HeartBeat(int id, byte state)
        {
            return new CanMsgTypeDef(id, new byte[] { state });
        }
    }
}
