/*
 * Steps through a configuration exchange with one node. Each frame from the node's can_id with
 * first byte 0x44 increments configStep, sets data_start on the inherited can_msg to 0x04 + 0x60
 * times configStep, and sends that message back. The first reply gives 0x64, the second 0xC4, the
 * third 0x124. Other frames return null.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_Esp32_Config : CmdTaskBase
    {
        /// <summary>
        /// Counts handled 0x44 replies; it starts at 0 and nothing in this class resets it.
        /// </summary>
        private int configStep = 0;

        public Task_Esp32_Config(int nodeid, TaskPackage rcmdpackage) : base(nodeid, rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            if (canmsg.can_id == this._Node.can_id)
            {
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x04 + 0x40)://Server->Node
                        {
                            configStep++;
                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            // The inherited can_msg is changed in place and the same object is
                            // added to the list each time.
                            can_msg.data_start = (UInt32)(0x04 + 0x60 * configStep);
                            r.Add(this.can_msg);
                            return r;
                        }
                    default:
                        {
                            return null;
                        }
                }
            }
            else
            {
                return null;
            }
        }

        public override void Dispose()
        {
            return;
        }

        public override Task getTask()
        {
            return new Task(new Action<object>(RunTask), null);
        }

        public override void TaskAbort()
        {
            return;
        }

        private void RunTask(object b)
        {
        }
    }
}
