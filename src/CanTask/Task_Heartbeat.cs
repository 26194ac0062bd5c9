/*
 * Sends a heartbeat frame for the given CAN id, with 0x05, about every 1600 ms until the
 * cancellation source is cancelled, and ignores all incoming frames.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_Heartbeat : CmdTaskBase
    {
        private int mscanid;

        /// <summary>
        /// Uses the parameterless base constructor, so this task has no task package; only the CAN
        /// id passed in is kept.
        /// </summary>
        public Task_Heartbeat(int can_id) : base()
        {
            mscanid = can_id;
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }

        public override void Dispose()
        {
            return;
        }

        public override Task getTask()
        {
            // The returned task is not started here; the loop runs only once the caller starts it.
            return new Task(new Action<object>(obj =>
            {
                while (!_CancelToken.IsCancellationRequested)
                {
                    // Waits up to 1600 ms; a cancel during the wait ends the loop at once.
                    if (_CancelToken.Token.WaitHandle.WaitOne(1600)) break;
                    try
                    {
                        // A failed write is swallowed, so the loop goes on and tries again after
                        // the next wait.
                        this.Write(new List<CanMsgTypeDef> { CanMsgTypeDef.HeartBeat(mscanid, 0x05) });
                    }
                    catch
                    {

                    }
                }
            }), null);
        }

        /// <summary>
        /// Returns null for every frame, so this task never answers anything.
        /// </summary>
        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            return null;
        }

        public override void TaskAbort()
        {
            return;
        }
    }
}
