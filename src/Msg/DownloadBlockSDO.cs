/*
 * Builds a CAN message for a node, handing the raw segment bytes unchanged to the base
 * constructor.
 */
using elviZoPorts.CANFormat;

namespace gardaTo.Msg
{
    public class DownloadBlockSDO : CanMsgTypeDef
    {
        private static int SDO_COB_BASE = 0x600;

        public DownloadBlockSDO(int nodeid, byte[] segdata)
            : base(RX_BOOT_NONLOADER(nodeid), segdata)
        {          

        }
    }
}
