/*
 * Serves a download to one node, picked by node id, rather than to the fixed id 0x713. It matches
 * frames whose id equals the node's can_id and uses that can_id as the optionDataFill code, with
 * the node's Rxcan_id as the last argument. A 0x74 frame is answered with the package's stored
 * bytes. A 0xA0 frame returns the section named in data[1] while the section source exists and is
 * unfinished. Everything else returns null.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_DownloadSDO : CmdTaskBase
    {
        /// <summary>
        /// The node id goes to the base constructor; _Node, used in MsgReceived, is not declared in
        /// this class.
        /// </summary>
        public Task_DownloadSDO(int nodeid, TaskPackage rcmdpackage) : base(nodeid, rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);
        }

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // The cast keeps only the low 8 bits of Rxcan_id.
            byte devCan_Txid = (byte)this._Node.Rxcan_id;
            // Only frames whose id equals the node's can_id are handled; any other id returns
            // null.
            if (canmsg.can_id == this._Node.can_id)
            {
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x34 + 0x40):
                        {
                            // The node's can_id is passed where the fixed-id tasks pass a constant
                            // code such as 0x2F.
                            CanMsgTypeDef res = _TaskPackage.optionDataFill(0, 0, _TaskPackage._Package.ToArray(), true, _Node.can_id, 1, devCan_Txid);
                            List<CanMsgTypeDef> r = new List<CanMsgTypeDef>();
                            r.Add(res);
                            return r;
                        }
                    case (0x60 + 0x40)://基板处理
                        {
                            // A missing or finished section source leaves the request unanswered
                            // with null.
                            if ((_TaskPackage._DataSec != null) && (_TaskPackage._DataSec.isFinish == false))
                            {
                                // data[1] is the requested section index, as in the bonding task.
                                var b = _TaskPackage._DataSec.GetBySection(canmsg.data[1]);
                                if (b != null)
                                {
                                    // The progress text shows the requested index against
                                    // sectionTotal.
                                    descTask(string.Format("当前发送:{0}/{1}", canmsg.data[1], _TaskPackage._DataSec.sectionTotal.ToString()));
                                    // The reply repeats the requested index from data[1], so each
                                    // request is answered by exactly one frame.
                                    var dw1 = _TaskPackage.optionDataFill(canmsg.data[1], 0, b.ToArray(), true, _Node.can_id, 1, devCan_Txid);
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
