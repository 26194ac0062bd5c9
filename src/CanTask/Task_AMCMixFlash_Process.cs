/*
 * Answers reply frames on CAN id 0x713 by sending firmware sections in short bursts, switching on
 * the first data byte. A 0x5F reply and a 0x53 reply both reset the section source's index to 0
 * and start a burst; a 0x71 reply continues it. Each burst calls GetSectionMsg with packetIndex,
 * which carries over between calls, and stops when a call returns null or the pass limit is
 * reached. The 0x53 reply also works out a rounded-up count of 512-section parts, and the 0x71
 * reply counts sent frames for progress text. The task body is empty, so all work happens inside
 * MsgReceived.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elviZoPorts.CANFormat;

namespace gardaTo.CanTask
{
    public class Task_AMCMixFlash_Process : CmdTaskBase
    {
        /// <summary>
        /// Number of 512-section blocks, rounded up, set when a 0x53 reply carries 1 in data[1];
        /// part2Total is the same for 2.
        /// </summary>
        private int part1Total = 0;
        private int part2Total = 0;
        /// <summary>
        /// Section index passed to GetSectionMsg. It grows by one on every burst pass, even when no
        /// frame is produced, and no reply in this class resets it.
        /// </summary>
        private int packetIndex = 0;
        private int partIndex = 0;
        private Byte[] firmwareData = null;
        private List<Byte> firmwareBuffer = null;
        /// <summary>
        /// Frames actually added by 0x71 bursts; reset to 0 by a 0x53 reply and used only for
        /// progress text.
        /// </summary>
        private int sentCount = 0;
        /// <summary>
        /// Upper bound on the burst loop counter, so a burst makes at most three passes.
        /// </summary>
        private const int CYclePkts = 3;
        private int cycleIndex = 0;
        private bool isFinished = false;

        /// <summary>
        /// The cancellation source is created here, and OnCancelToken is registered so that
        /// cancelling it runs that handler.
        /// </summary>
        public Task_AMCMixFlash_Process(TaskPackage amxpackage) : base(amxpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);

        }

        /// <summary>
        /// Builds the 0x30 frame for section sectionIndex. It returns null when there is no section
        /// source, the transfer is finished or GetBySection has nothing for it, and null ends the burst
        /// loops in MsgReceived.
        /// </summary>
        private CanMsgTypeDef GetSectionMsg(int sectionIndex)
        {
            if (this._TaskPackage._DataSec != null)
            {
                if (this._TaskPackage._DataSec.isFinish)
                {
                    return null;
                }

                List<Byte> c = _TaskPackage._DataSec.GetBySection(sectionIndex);
                if (c != null)
                {
                    // Keeps the low 7 bits of PackageId, for example 0x1A5 becomes 0x25, and
                    // passes it as the last argument of optionDataFill.
                    byte devCan_Txid = (byte)(this._TaskPackage.PackageId & 0x7F);
                    return this._TaskPackage.optionDataFill(_TaskPackage._DataSec._currentSecIndex, 0, c.ToArray(), true, 0x30, 1, devCan_Txid);
                }
                else
                {
                    return null;
                }
            }
            else
            {
                return null;
            }
        }


        /// <summary>
        /// Frames from any id other than 0x713, and any unlisted first byte, return null, so
        /// nothing is sent in reply.
        /// </summary>
        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            if (canmsg.can_id == 0x713)
            {
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x1F + 0x40)://设置固件长度
                        {
                            // The section source's index is set back to 0 in both fields before
                            // the burst; packetIndex is left as it is.
                            _TaskPackage._DataSec._currentSecIndex = 0;
                            _TaskPackage._DataSec.setCurrentIndex(0);
                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            int ind = 0;
                            CanMsgTypeDef c = null;
                            // Each pass asks for one section and advances packetIndex. The loop
                            // ends after three passes or on the first null, so the list holds 0 to
                            // 3 frames.
                            do
                            {
                                if (ind < CYclePkts)
                                {
                                    c = GetSectionMsg(this.packetIndex);
                                    if (c != null) r.Add(c);
                                    ind++;
                                    packetIndex++;
                                }
                            } while ((c != null) && (ind < CYclePkts));
                            return r;
                        }
                    // A 0x51 reply is acknowledged with an empty list rather than null, so no
                    // frame goes out.
                    case (0x11 + 0x40)://设置父横向版本
                        {
                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>
                            {
                            };

                            return r;
                        }

                    case (0x13 + 0x40)://设置子横向序号
                        {
                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            // data[1] picks which part total to compute; any other value skips
                            // both and goes straight to the reset and burst.
                            if (canmsg.data[1] == 1)
                            {
                                // Integer division rounds down, and the comparison with the
                                // floating-point quotient adds one on a remainder: a sectionTotal
                                // of 1100 gives 2, 2 is less than 2.148, so the total becomes 3.
                                part1Total = _TaskPackage._DataSec.sectionTotal / 512;
                                if (part1Total < (_TaskPackage._DataSec.sectionTotal / (512 * 1.0)))
                                {
                                    part1Total++;
                                }
                                descTask("Part1Total:" + part1Total.ToString());
                            }
                            else if (canmsg.data[1] == 2)
                            {
                                part2Total = _TaskPackage._DataSec.sectionTotal / 512;
                                if (part2Total < (_TaskPackage._DataSec.sectionTotal / (512 * 1.0)))
                                {
                                    part2Total++;
                                }

                                descTask("Part2Total:" + part2Total.ToString());
                            }

                            // The progress count restarts here, so the text shows 0 of
                            // sectionTotal until the 0x71 replies add frames.
                            sentCount = 0;
                            descTask("当前发送包：" + sentCount.ToString() + "/" + _TaskPackage._DataSec.sectionTotal.ToString() + "请稍等...");
                            _TaskPackage._DataSec._currentSecIndex = 0;
                            _TaskPackage._DataSec.setCurrentIndex(0);
                            int ind = 0;
                            CanMsgTypeDef c = null;
                            // The counter rises by 2 per pass here, so with a bound of 3 the loop
                            // runs at most two passes (ind 0, then 2, then 4).
                            do
                            {
                                if (ind < CYclePkts)
                                {
                                    c = GetSectionMsg(packetIndex);
                                    if (c != null) r.Add(c);
                                    ind += 2;
                                    packetIndex++;
                                }
                            } while ((c != null) && (ind < CYclePkts));
                            return r;
                        }


                    case (0x31 + 0x40)://传输请求
                        {
                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            int ind = 0;
                            // c is always assigned on the first pass, because ind starts at 0,
                            // which is below the bound.
                            CanMsgTypeDef c;
                            do
                            {
                                if (ind < CYclePkts)
                                {
                                    c = GetSectionMsg(this.packetIndex);
                                    if (c != null)
                                    {
                                        r.Add(c);
                                        sentCount++;
                                    }
                                    // The test runs on every pass, even when no frame was added,
                                    // so a count of 0 or any multiple of 16 reports progress.
                                    if (sentCount % 16 == 0)
                                    {
                                        descTask("当前发送包：" + sentCount.ToString() + "/" + this._TaskPackage._DataSec.sectionTotal.ToString() + "请稍等...");
                                    }
                                    ind++;
                                    packetIndex++;
                                }
                                else
                                {
                                    break;
                                }
                            } while ((c != null) && (ind < CYclePkts));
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

        private void RemoveDuplicates(ref List<CanMsgTypeDef> msgs, int count)
        {
            while (msgs.Count < count)
            {
                msgs = msgs.Distinct().ToList();
            }
        }


        /// <summary>
        /// Returns an unstarted Task wrapping RunTask with a null state; RunTask is empty, so
        /// starting it does nothing.
        /// </summary>
        public override Task getTask()
        {
            return new Task(new Action<object>(RunTask), null);
        }

        /// <summary>
        /// Nothing is released here, and the base Dispose is not called.
        /// </summary>
        public override void Dispose()
        {
            return;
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
