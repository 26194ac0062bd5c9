/*
 * Covers the bus side. iCanAdapter writes frames, and CanProtocol.Writing holds the one adapter
 * that everything writes through. CanTaskResource builds a frame from an id and a byte list, and
 * NetSrv holds the command bytes and the extended id that the tasks send on.
 */
using System.Collections.Generic;
using elviZoPorts.CANFormat;

namespace elviZoPorts.CAN
{
    /// <summary>
    /// The CAN adapter: whatever writes frames to the bus.
    /// </summary>
    public interface iCanAdapter
    {
        void canWriteData(CanMsgTypeDef msg);
    }

    public static class CanProtocol
    {
        /// <summary>
        /// Has id 0 and no data, and is one shared instance.
        /// </summary>
        public static readonly CanMsgTypeDef nullmsg = new CanMsgTypeDef(0, new byte[0]);

        /// <summary>
        /// The adapter that the library writes through; the caller sets it.
        /// </summary>
        public static iCanAdapter Writing;
    }

    //--------------------

    public static class CanTaskResource
    {
        public static CanMsgTypeDef getCan_Message(int id, List<byte> data, bool ext)
        {
            // ToArray copies the list, so later changes to data leave the frame as built.
            return new CanMsgTypeDef(id, data.ToArray()) { ext_frame = ext };
        }
    }

    //--------------------

    public static class NetSrv
    {
        public const byte cmd_rdtable = 0x01;
        public const byte cmd_rdtablework = 0x02;
        public const byte cmd_reqioconfig = 0x03;
        public const byte cmd_wrioconfig = 0x04;
        public const byte cmd_rdwifisetting = 0x05;
        public const byte cmd_wrwifisetting = 0x06;
        public const byte cmd_assist = 0x0A;
        public const byte cmd_reqsofts = 0x0B;
        public const byte cmd_wrhw = 0x0C;

        /// <summary>
        /// The value is above the 11-bit range, so the frames built with it are marked extended by
        /// extframebit.
        /// </summary>
        public const int can_rw_tx_id = 0x1FF10040;
        public const bool extframebit = true;
        public const int can_fixCount = 8;
    }
}
