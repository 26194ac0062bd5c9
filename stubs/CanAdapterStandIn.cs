// Stand-in for the CAN adapter, a device that cannot be had here. It keeps every frame written to
// it and prints each one; a real program sets CanProtocol.Writing to its own adapter instead.
using System;
using System.Collections.Generic;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;

namespace gardaTo.Stubs
{
    public class CanAdapterStandIn : iCanAdapter
    {
        public List<CanMsgTypeDef> Written = new List<CanMsgTypeDef>();

        public void canWriteData(CanMsgTypeDef msg)
        {
            lock (Written)
            {
                Written.Add(msg);
            }
            Console.WriteLine("CAN {0:X} ext={1} [{2}]", msg.can_id, msg.ext_frame, BitConverter.ToString(msg.FrameData));
        }
    }
}
