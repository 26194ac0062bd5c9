/*
 * Builds a CAN message for a node whose data comes from the task package's Prepare_Command, called
 * during construction.
 */
using elviZoPorts.CANFormat;

namespace gardaTo.Msg
{
    public class RxSDO : CanMsgTypeDef
    {
        private static int SDO_COB_BASE = 0x600;

        public RxSDO(int nodeid, TaskPackage cmdPackage)
            : base(RX_BOOT_NONLOADER(nodeid), cmdPackage.Prepare_Command())
        {

        }
    }
}
