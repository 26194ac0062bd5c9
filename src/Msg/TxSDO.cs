/*
 * Matches RxSDO, except that the message identifier comes from TX_BOOT_NONLOADER of the node id.
 */
using elviZoPorts.CANFormat;

namespace gardaTo.Msg
{
    public class TxSDO : CanMsgTypeDef
    {
        private static int SDO_COB_BASE = 0x600;

        public TxSDO(int nodeid, TaskPackage cmdPackage)
            : base(TX_BOOT_NONLOADER(nodeid), cmdPackage.Prepare_Command())
        {

        }
    }
}
