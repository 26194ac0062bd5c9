/*
 * Command task bound to a node that handles no frames: getTask and MsgReceived return null, and
 * TaskAbort and Dispose do nothing.
 */
using elviZoPorts.CANFormat;
using elviZoPorts.CAN;
using elviZoPorts.Net;
using EcuFormats;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_NetManagement : CmdTaskBase
    {
        public Task_NetManagement(int nodeid)
        {
            // The node id goes into msonnode, which is inherited since this class does not declare
            // it.
            msonnode = nodeid;
        }

        //--------------------

        public override Task getTask()
        {
            return null;
        }

        //-------------

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
          return null;
        }

        public override void TaskAbort()
        {
            
        }

        public override void Dispose()
        {
            
        }
    }

    
}
