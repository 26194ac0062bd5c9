/*
 * Handles a bonding exchange on CAN id 0x713. A 0x74 frame is answered with the package's stored
 * bytes built with 0x2F. A 0xA0 frame asks for one section by number in data[1], and that section
 * is sent with 0x23 and the same index while a progress text is posted. Any other frame, a missing
 * or finished section source, or an absent section gives null.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_DeviceBonding : CmdTaskBase
    {
        public Task_DeviceBonding(TaskPackage rcmdpackage) : base(rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // Low 7 bits of PackageId, used as the last optionDataFill argument in both replies.
            byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
            if (canmsg.can_id == 0x713)
            {
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    // 0x34 + 0x40 is 0x74; the reply carries the package bytes, with 0 as the
                    // index.
                    case (0x34 + 0x40):
                        {
                            CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, _TaskPackage._Package.ToArray(), true, 0x2F, 1, devCan_Txid);

                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            r.Add(res);
                            return r;
                        }
                    // 0x60 + 0x40 is 0xA0. The request names a section index in data[1], from 0 to
                    // 255.
                    case (0x60 + 0x40)://基板处理
                        {
                            // Sections are served only while a section source exists and is not
                            // marked finished; once isFinish is set, every request returns null.
                            if ((_TaskPackage._DataSec != null) && (_TaskPackage._DataSec.isFinish == false))
                            {
                                var b = _TaskPackage._DataSec.GetBySection(canmsg.data[1]);
                                if (b != null)
                                {
                                    // Progress shows the requested index against sectionTotal, for
                                    // example 5/40, not a count of frames sent.
                                    descTask(string.Format("当前发送:{0}/{1}", canmsg.data[1], _TaskPackage._DataSec.sectionTotal.ToString()));
                                    // The frame carries the requested index, so the receiver can
                                    // match the reply to its request.
                                    var dw1 = _TaskPackage.optionDataFill(canmsg.data[1], 0, b.ToArray(), true, 0x23, 1, devCan_Txid);
                                    List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                                    r.Add(dw1);
                                    return r;
                                }
                            }
                            return null;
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
