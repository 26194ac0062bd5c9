/*
 * Handles an ECU firmware upgrade on CAN id 0x713. A 0x5F frame is answered with the package's
 * stored bytes built with 0x30. A 0xA1 frame sets the section source's current index from data[1]
 * and calls SendCurrentSection, which sends that section as one frame while posting progress text.
 * Other frames, and a missing or finished section source, return null. The task body is empty.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_EcuUpgrade : CmdTaskBase
    {
        public Task_EcuUpgrade(TaskPackage rcmdpackage) : base(rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
            if (canmsg.can_id == 0x713)
            {
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x1F + 0x40):
                        {
                            CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, _TaskPackage._Package.ToArray(), true, 0x30, 1, devCan_Txid);

                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            r.Add(res);
                            return r;
                        }
                    // 0x61 + 0x40 is 0xA1. data[1] chooses which section to send next, so the
                    // device drives the order.
                    case (0x61 + 0x40)://轮次确认
                        {
                            if ((_TaskPackage._DataSec != null) && (_TaskPackage._DataSec.isFinish == false))
                            {
                                // The index is stored on the section source before sending,
                                // because SendCurrentSection reads it from there instead of taking
                                // a parameter.
                                _TaskPackage._DataSec._currentSecIndex = canmsg.data[1];

                                // A fixed text prefix is passed in and put in front of each status
                                // message.
                                return SendCurrentSection("基板");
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

        /// <summary>
        /// Sends the section at _currentSecIndex as one 0x30 frame, with prefix put before the status
        /// text. Only indices 0 to 7 are sent. A higher index, or a finished transfer, returns
        /// null.
        /// </summary>
        private List<CanMsgTypeDef> SendCurrentSection(string prefix)
        {
            // The index comes from a byte, so it ranges from 0 to 255; anything above 7 falls
            // through to null without sending.
            if ((_TaskPackage._DataSec._currentSecIndex) <= 7)
            {
                byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
                if (_TaskPackage._DataSec != null)
                {
                    if (_TaskPackage._DataSec.isFinish)
                    {
                        optionRespDescBusy(prefix + string.Format("命令（{0:X}#{1})已处理完成", _TaskPackage.SDOCommand, _TaskPackage._Package));
                        return null;
                    }

                    List<Byte> c = _TaskPackage._DataSec.GetBySection(_TaskPackage._DataSec._currentSecIndex);
                    if (c != null)
                    {
                        // The text shows the current index against sectionTotal - 1, the last
                        // index: with eight sections, index 3 appears as 3/7.
                        optionRespDescBusy(prefix + string.Format("固件分段(共8段)传输中（{0}/{1}），正在传输第{2}段", _TaskPackage._DataSec._currentSecIndex, _TaskPackage._DataSec.sectionTotal - 1, _TaskPackage._DataSec._currentSecIndex));
                        // enableFeedback is passed here, whereas the 0x5F reply passes true.
                        var dw1 = _TaskPackage.optionDataFill(_TaskPackage._DataSec._currentSecIndex, 0, c.ToArray(), enableFeedback, 0x30, 1, devCan_Txid);
                        List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                        r.Add(dw1);
                        return r;
                    }

                }
            }
            return null;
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
