/*
 * Forms the common base of the CAN tasks. It holds the task's package, node and cancellation
 * source, reports progress and completion to an optional requester, and writes frame lists through
 * CanProtocol.Writing. It also runs a periodic timer on the thread pool. It builds the I/O-config
 * write frames and the SOX flash frames that derived tasks return from MsgReceived. Those builders
 * read static tables (CanNet sets) and the mssoxdata zones, so their send position carries over
 * between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;
using EcuFormats;
using EcuFormats.Head;
using EcuFormats.Sox;
using gardaTo.Msg;

namespace gardaTo.CanTask
{
    /// <summary>
    /// Base of every task: a caller sends the opening frame, hands each frame read from the bus to
    /// MsgReceived and writes the frames it returns.
    /// </summary>
    public abstract class CmdTaskBase
    {
        public TaskPackage _TaskPackage;
        public NodeDevice _Node;
        public CancellationTokenSource _CancelToken;

        /// <summary>
        /// Told of progress and completion; the caller sets it.
        /// </summary>
        public iTask_Requester_CallBack _Requester;

        /// <summary>
        /// The connected unit.
        /// </summary>
        public static DevInf msdevinf = new DevInf();

        /// <summary>
        /// The node constructor sets this to an RxSDO, and derived tasks may return this same
        /// object as a reply.
        /// </summary>
        public CanMsgTypeDef can_msg;
        public bool enableFeedback = true;
        public int msonnode;
        public int msprocstart = 0x40;
        public int msfinalidx = 0;
        /// <summary>
        /// This is the divisor for progress: msfinalidx 40 with the default 100 reports 0.4.
        /// </summary>
        public int mslengstep = 100;
        public Action<CanMsgTypeDef, int, int> msprocess;
        public SoxFirmware mssoxdata;
        public Action<List<CanMsgTypeDef>> action;

        /// <summary>
        /// The timer is kept so that CanTimerStop and Dispose can end its loop.
        /// </summary>
        private PeriodicTimer mstimer;

        public CmdTaskBase()
        {
        }

        public CmdTaskBase(TaskPackage package)
        {
            _TaskPackage = package;
        }

        /// <summary>
        /// Builds the opening frame for the node: RxSDO(5, p) goes out on id 0x605 with the SDO
        /// command and then the package bytes.
        /// </summary>
        public CmdTaskBase(int nodeid, TaskPackage package) : this(package)
        {
            msonnode = nodeid;
            _Node = new NodeDevice(nodeid);
            can_msg = new RxSDO(nodeid, package);
        }

        //--------------------

        public abstract List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg);

        public abstract Task getTask();

        public virtual void TaskAbort()
        {
            // The token can be null, in which case abort does nothing.
            _CancelToken?.Cancel();
        }

        public virtual void Dispose()
        {
            CanTimerStop();
        }

        public void OnCancelToken()
        {
            CanTimerStop();
        }

        //--------------------

        public void descTask(string text)
        {
            // The float cast avoids integer division: 30 / 100 reports 0.3, not 0.
            _Requester?.On_Task_Progress_Changed(text, msfinalidx / (float)mslengstep);
        }

        public void optionRespDescBusy(string text)
        {
            descTask(text);
        }

        /// <summary>
        /// Each line goes out as a progress text before the single completion call with the
        /// package.
        /// </summary>
        public void reportResualt(string[] lines, bool ok)
        {
            foreach (string line in lines)
            {
                descTask(line);
            }
            _Requester?.On_Task_Completed(_TaskPackage);
        }

        public void processevent(string code, CanMsgTypeDef frame)
        {
            WarningInf.NotifyEvent(code);
            // The event goes to Trace through WarningInf and to the requester, with the frame
            // bytes as dashed hex.
            descTask(code + ": " + BitConverter.ToString(frame.FrameData));
        }

        public void Write(List<CanMsgTypeDef> msgs)
        {
            foreach (CanMsgTypeDef m in msgs)
            {
                // Frames are written in list order through the static adapter.
                CanProtocol.Writing.canWriteData(m);
            }
        }

        //--------------------

        /// <summary>
        /// Calls tick every millisecond or so until CanTimerStop.
        /// </summary>
        public void CanTimerStart(Action tick)
        {
            PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromMilliseconds(1));
            mstimer = timer;
            // The tick runs on a thread-pool thread, not on the caller's thread.
            Task.Run(async () =>
            {
                // WaitForNextTickAsync returns false once the timer is disposed, which ends this
                // loop.
                while (await timer.WaitForNextTickAsync())
                {
                    tick();
                }
            });
        }

        public void CanTimerStop()
        {
            // This is null before any start, and disposing the timer stops the tick loop.
            mstimer?.Dispose();
        }

        //--------------------

        public CanMsgTypeDef maindata(TableSet set)
        {
            descTask("Table: " + BitConverter.ToString(set.RawData.ToArray()));
            // Returns no frame, so callers have nothing to write for a table.
            return null;
        }

        public List<CanMsgTypeDef> processRdIOnconfig(TableSet set)
        {
            descTask("I/O config: " + BitConverter.ToString(set.RawData.ToArray()));
            return new List<CanMsgTypeDef>();
        }

        public List<CanMsgTypeDef> processRdIOnnalog(List<uint> words)
        {
            descTask("Analog: " + string.Join(" ", words));
            return new List<CanMsgTypeDef>();
        }

        /// <summary>
        /// The frames that write I/O config block block, up to 6 table bytes each.
        /// </summary>
        public List<CanMsgTypeDef> processWriteIO(int block)
        {
            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
            // Blocks 0x3C and 0x61 read msio_iSet, blocks 0x3E and 0x81 read msdionSet, and any
            // other block gives an empty list.
            TableSet set = (block == 0x3C || block == 0x61) ? CanNet.msio_iSet
                : (block == 0x3E || block == 0x81) ? CanNet.msdionSet : null;
            if (set == null)
            {
                return r;
            }
            // 64 table bytes give 11 frames, ten of 6 bytes and one of 4, each headed by
            // cmd_wrioconfig and the block.
            for (int i = 0; i < set.RawData.Count; i += 6)
            {
                List<byte> d = new List<byte> { NetSrv.cmd_wrioconfig, (byte)block };
                d.AddRange(set.RawData.Skip(i).Take(6));
                r.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d, NetSrv.extframebit));
            }
            return r;
        }

        /// <summary>
        /// The next frame of SOX zone zone (0: Zone1, 1: Zone2): up to 5 bytes after its FirstData.
        /// Handing out the last bytes sets the zone IN_ERASE, and the next call closes it (DONE).
        /// </summary>
        public CanMsgTypeDef getNextFlashcmd(int step, int zone)
        {
            // Zone 0 selects Zone1, and any other value selects Zone2.
            FlashZone z = (zone == 0) ? mssoxdata.Zone1 : mssoxdata.Zone2;
            List<byte> d = new List<byte> { NetSrv.cmd_assist, (byte)step };
            // An IN_ERASE zone becomes DONE, and a DONE zone only gets the command and step; both
            // frames carry no data.
            if (z.Status == FlashZone.FlashStatus.IN_ERASE)
            {
                z.Status = FlashZone.FlashStatus.DONE;
            }
            else if (z.Status != FlashZone.FlashStatus.DONE)
            {
                // A 12-byte zone with Sent at 5 sends bytes 6 to 10, then 11 and 12, and reaching
                // 12 sets IN_ERASE. A 5-byte zone sends nothing and goes straight to IN_ERASE.
                int n = Math.Min(5, z.Data.Length - z.Sent);
                d.AddRange(z.Data.Skip(z.Sent).Take(n));
                z.Sent += n;
                if (z.Sent >= z.Data.Length)
                {
                    z.Status = FlashZone.FlashStatus.IN_ERASE;
                }
            }
            return CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d, NetSrv.extframebit);
        }
    }
}
