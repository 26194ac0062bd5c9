using System.Collections.Generic;
using System.Threading.Tasks;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;
using EcuFormats;

namespace gardaTo.CanTask
{
    /// <summary>
    /// Task for writing I/O config; a reply that echoes the write command is answered with the
    /// frames that write the block it names.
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
            // Frames for any other command return null; an echo is answered with the frames
            // for the block named in byte 2.
            if ((canmsg.FrameData[1] & 0xFF) != NetSrv.cmd_wrioconfig) return null;
            List<CanMsgTypeDef> retmsg = new List<CanMsgTypeDef>();
            addWriteIOCmds(ref retmsg, canmsg.FrameData[2]);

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
