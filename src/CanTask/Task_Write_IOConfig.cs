using System.Collections.Generic;
using System.Threading.Tasks;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;
using EcuFormats;

namespace gardaTo.CanTask
{
    /// <summary>
    /// Task for writing I/O config; replies that echo the write command are accepted, but no frames
    /// are returned.
    /// </summary>
    public class Task_Write_IOConfig : CmdTaskBase
    {
        private int msnowidx;

        public Task_Write_IOConfig(TaskPackage rcmdpackage)
        {
            msonnode = rcmdpackage.OnNode;
            msnowidx = msprocstart;
        }

        //-------------

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // Frames for any other command return null at once, and the matching ones return null
            // as well.
            if ((canmsg.FrameData[1] & 0xFF) != NetSrv.cmd_wrioconfig) return null;
            List<CanMsgTypeDef> retmsg = null;

 

            return retmsg;
        }

        //----------

       //-----------

        public override void Dispose()
        {
            
        }

        //-----------

        private void addWriteIOCmds(ref List<CanMsgTypeDef> olist, int o8)
        {
            // Appends the frames for value o8 to the list given by reference.
            olist.AddRange(processWriteIO(o8));
        }

        public override Task getTask()
        {
            return null;
        }

        public override void TaskAbort()
        {
            
        }
    }
}
