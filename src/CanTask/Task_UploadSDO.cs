/*
 * Command task bound to a node that handles no frames: MsgReceived and getTask return null, and
 * TaskAbort and Dispose do nothing.
 */
using elviZoPorts.CANFormat;
using elviZoPorts.CAN;
using System.Collections.Generic;
using System.Threading.Tasks;
using elviZoPorts.Net;
using EcuFormats;

namespace gardaTo.CanTask
{
	public class Task_UploadSDO : CmdTaskBase
	{
        public Task_UploadSDO(int nodeid, TaskPackage rcmdpackage)
		{
            // msonnode comes from nodeid, not from the package, which is not read here.
            msonnode = nodeid;
        }

        //---------------

   
        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            return null;
        }

        //--------------

        public override void Dispose()
        {
            
        }

        //------------

        public override Task getTask()
        {
            return null;
        }

        public override void TaskAbort()
        {
            
        }
    }
}
