/*
 * Flashes a hex image through the write-out action, in the same way as the function-box task.
 * RunTask sends a 0x19 start frame, then starts a CAN timer. On each tick OnWakeTimer sends a 0x7F
 * frame until wakeCount reaches the limit in wakeDelayTable for the package's _TxDevCanId.
 * MsgReceived serves replies on 0x713 (0x7F and 0x51) and on ids 0x7DD and above (0x40 wake, 0x74
 * receive request, 0xB6 data request). action has to be set, for example by setWriteOutAction,
 * before the task is started.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_GyroHexFlash : CmdTaskBase
    {
        private bool waitingReply = false;
        /// <summary>
        /// Per-device tick limits for OnWakeTimer, keyed by CAN id. Looking up an id that is not
        /// listed throws KeyNotFoundException.
        /// </summary>
        private Dictionary<int, int> wakeDelayTable = new Dictionary<int, int>() { { 0x79D, 1099 }, { 0x79E, 1401 }, { 0x7A0, 1498 }, { 0x7A1, 1585 }, { 0x7A2, 1655 }, { 0x7A3, 1667 }, { 0x7A4, 1747 }, { 0x7A5, 1838 }, { 0x7A6, 1346 }, { 0x7A7, 1036 }, { 0x7A8, 1220 }, { 0x7A9, 1094 }, { 0x7AB, 1213 }, { 0x7AC, 1766 }, { 0x7AD, 1317 }, { 0x7AE, 1086 } };
        /// <summary>
        /// Becomes true when a request at or beyond the last section has an index that is a
        /// multiple of 16; it stays true for the rest of the task.
        /// </summary>
        private bool lastSegmentReached = false;
        private int wakeCount = 0;
        private bool wakeActive = false;

        public Task_GyroHexFlash(TaskPackage rcmdpackage) : base(rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }
        /// <summary>
        /// Writes the 0x19 frame directly through action, because this runs from the task body and
        /// not as a reply.
        /// </summary>
        private void SendStartCommand()
        {
            byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
            r.Add(this._TaskPackage.optionDataFill(0, 0, null, true, 0x19, 1, devCan_Txid));
            optionRespDescBusy(string.Format("命令（{0:X}#已发送", _TaskPackage._Package));
            action(r);
        }


        /// <summary>
        /// The stored delegate is what SendStartCommand and OnWakeTimer use to send frames.
        /// </summary>
        public void setWriteOutAction(Action<List<CanMsgTypeDef>> act)
        {
            this.action = act;
        }
        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            try
            {
                byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);

                // Exceptions thrown anywhere in these branches are logged through descTask and
                // turn into a null result.
                if (canmsg.can_id == 0x713)
                {
                    byte msgtype = canmsg.data[0];
                    switch (msgtype)
                    {
                        case (0x3F + 0x40)://置写入完成标志选项
                            {
                                // 9 has no bits above bit 6, so GetTxId returns 0 and the payload
                                // is a single 0 byte.
                                byte sel = GetTxId(9);

                                CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, new byte[] { sel }, true, 0x47, 1, devCan_Txid);

                                List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                                r.Add(res);
                                return r;
                            }
                        case (0x11 + 0x40)://复位切换至APP
                            {
                                byte sel = 0xBA;

                                // Sent with 0 as the last argument, not the id derived from
                                // PackageId.
                                CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, new byte[] { sel }, true, 0x50, 1, 0);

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
                else if (canmsg.can_id >= 0x79D + 0x40)
                {
                    byte msgtype = canmsg.data[0];
                    switch (msgtype)
                    {
                        case (0x00 + 0x40)://任意帧均可（唤醒回复）
                            {
                                return BuildWakeReply();
                            }
                        case (0x34 + 0x40)://处理编程模块置接收请求
                            {
                                // The request is answered only when data bytes 1 to 6 are zero.
                                for (int i = 1; i < 7; i++)
                                {
                                    if (canmsg.data[i] != 0)
                                    {
                                        return null;
                                    }
                                }
                                CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, new byte[] { 0xDE, 0xAD, 0xBE, 0xEF, 0x20, 0x11 }, true, 0x2F, 1, devCan_Txid);
                                List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                                r.Add(res);
                                return r;
                            }
                        case (0x76 + 0x40)://数据回复
                            {
                                this.waitingReply = false;
                                List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();

                                if ((this._TaskPackage._DataSec != null) && (this._TaskPackage._DataSec.isFinish == false))
                                {
                                    var b = this._TaskPackage._DataSec.GetBySection(canmsg.data[1]);
                                    if (b != null)
                                    {
                                        // With sectionTotal 33, index 32 satisfies both conditions
                                        // (32 >= 32 and 32 % 16 == 0), so the flag is set and that
                                        // section is sent.
                                        if ((canmsg.data[1] >= (this._TaskPackage._DataSec.sectionTotal - 1)) && ((canmsg.data[1] % 16) == 0))
                                        {
                                            this.lastSegmentReached = true;
                                        }
                                        if (!this.lastSegmentReached)
                                        {
                                            // Until the flag is set, requests whose index is not a
                                            // multiple of 16 get an empty list.
                                            if ((canmsg.data[1] % 16) == 0)
                                            {
                                                optionRespDescBusy(string.Format("传输中（{0}/{1}）请耐心等待", canmsg.data[1], this._TaskPackage._DataSec.sectionTotal - 16));
                                                var dw1 = _TaskPackage.optionDataFill(canmsg.data[1], 0, b.ToArray(), true, 0x23, 1, devCan_Txid);
                                                r.Add(dw1);
                                            }
                                        }
                                        else
                                        {
                                            // Once the flag is set, every request is served, and
                                            // the progress total is the full sectionTotal.
                                            optionRespDescBusy(string.Format("传输中（{0}/{1}）请耐心等待", canmsg.data[1], this._TaskPackage._DataSec.sectionTotal));
                                            var dw1 = _TaskPackage.optionDataFill(canmsg.data[1], 0, b.ToArray(), true, 0x23, 1, devCan_Txid);
                                            r.Add(dw1);
                                        }
                                        return r;
                                    }

                                }

                                // Returned empty when there is no unfinished section source or the
                                // section is missing, so the caller gets a list rather than null.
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
            catch (Exception ec)
            {
                descTask(ec.ToString());
                return null;
            }
        }

        /// <summary>
        /// Each tick adds one. Below the table limit a 0x7F frame is sent; on reaching it the count
        /// is clamped and the timer stops.
        /// </summary>
        private void OnWakeTimer()
        {
            wakeCount++;
            if (wakeCount >= wakeDelayTable[this._TaskPackage._TxDevCanId])
            {
                wakeCount = wakeDelayTable[this._TaskPackage._TxDevCanId];
                wakeActive = false;
                CanTimerStop();
                this.waitingReply = false;
            }
            else
            {
                CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, null, true, 0x7F, 1, 0);
                List<CanMsgTypeDef> r = new List<CanMsgTypeDef>()
                {
                    res
                };
                action(r);
            }
        }

        /// <summary>
        /// Both Dispose and TaskAbort call the base versions, which are left to stop whatever the
        /// base class runs.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            return;
        }

        public override Task getTask()
        {
            return new Task(new Action<object>(RunTask), null);
        }

        public override void TaskAbort()
        {
            base.TaskAbort();
            return;
        }

        /// <summary>
        /// Takes bits 7..13 of id: 0x1A5 &amp; 0xFFFFF80 is 0x180, and 0x180 &gt;&gt; 7 is 3.
        /// </summary>
        private byte GetTxId(int id)
        {
            return (byte)(((id & 0xFFFFF80) >> 7) & 0x7F);
        }

        private byte GetRxId(int id)
        {
            return (byte)(id & 0x7F);
        }

        /// <summary>
        /// Builds the answer to a 0x40 frame: one 0x7F frame with the low 7 bits of PackageId as
        /// the last argument.
        /// </summary>
        private List<CanMsgTypeDef> BuildWakeReply()
        {
            byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
            r.Add(this._TaskPackage.optionDataFill(0, 0, null, true, 0x7f, 1, devCan_Txid));
            return r;
        }

        /// <summary>
        /// Sends the start frame first, then begins the timed 0x7F frames.
        /// </summary>
        private void RunTask(object b)
        {
            SendStartCommand();
            CanTimerStart(OnWakeTimer);
        }
    }
}
