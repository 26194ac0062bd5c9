/*
 * Replies to a single request. When a frame on CAN id 0x713 has 0x73 as its first byte, the task
 * package's stored bytes are sent back as one frame built with 0x2F and the low 7 bits of
 * PackageId; every other frame gets null. The task body is empty, so the class acts only through
 * MsgReceived.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_CalibrationKey : CmdTaskBase
    {
        public Task_CalibrationKey(TaskPackage rcmdpackage) : base(rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // Worked out before the id check, so it runs for every incoming frame, including those
            // that are then ignored.
            byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
            if (canmsg.can_id == 0x713)
            {
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    // 0x33 + 0x40 is 0x73, the only first byte answered here.
                    case (0x33 + 0x40):
                        {
                            // The whole _Package list is copied to an array and passed as the
                            // payload, with 0 as the index.
                            CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, _TaskPackage._Package.ToArray(), true, 0x2F, 1, devCan_Txid);

                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            r.Add(res);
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
