/*
 * Reads a status block from the device in 4-byte segments. Frames on 0x713 with first byte 0x43 go
 * to ReceiveSegment, which appends bytes 4 to 7 to the section source, creating it on the first
 * segment. Until the stored count reaches _sectionTotal it requests the next segment index; at
 * that point it marks the source finished and copies the bytes into EBCStatusBuf. A 0x711 frame
 * with first byte 0x62 is kept in shock_monitor_data, and frames on 0x701 are only logged.
 * SplitStatusBuffer and GetStatusItem read EBCStatusBuf after it has been filled.
 */
using elviZoPorts.CANFormat;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_EcuStatus : CmdTaskBase
    {

        private NodeDevice localnode = null;
        /// <summary>
        /// Set only when the segmented read completes; until then it is null and both readers
        /// return null.
        /// </summary>
        private byte[] EBCStatusBuf = null;
        /// <summary>
        /// Holds the data array of the latest 0x62 frame on id 0x711; a newer frame replaces it.
        /// </summary>
        private byte[] shock_monitor_data = null;
        private bool enableShockMonitor = false;

        public Task_EcuStatus(int nodeid, TaskPackage rcmdpackage) : base(nodeid, rcmdpackage)
        {
            _CancelToken = new CancellationTokenSource();
            _CancelToken.Token.Register(OnCancelToken);

        }

        public override Task getTask()
        {
            return new Task(new Action<object>(RunTask), null);
        }

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            if (canmsg.can_id == 0x713)
            {
                // Every frame on the three handled ids is logged with its id and first byte, in
                // hex, before its type is checked.
                descTask(String.Format("响应ID={0:X},Data0={1:X}", canmsg.can_id, canmsg.data[0]));
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x43)://读取反馈
                        {
                            // 0x43 is the only type on 0x713 that produces frames to send.
                            return ReceiveSegment(canmsg.data);
                        }
                    default:
                        {
                            return null;
                        }
                }
            }
            else if (canmsg.can_id == 0x701)
            {
                descTask(String.Format("响应ID={0:X},Data0={1:X}", canmsg.can_id, canmsg.data[0]));
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x00)://心跳
                        {
                            return null;
                        }
                    default:
                        {
                            return null;
                        }
                }
            }
            else if (canmsg.can_id == 0x711)
            {
               
                descTask(String.Format("响应ID={0:X},Data0={1:X}", canmsg.can_id, canmsg.data[0]));
                byte msgtype = canmsg.data[0];
                switch (msgtype)
                {
                    case (0x62)://振动处理
                        {
                            // The frame's data array is kept as it is, bytes 0 to 7, and no reply
                            // is sent.
                            shock_monitor_data = canmsg.data;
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

        private List<CanMsgTypeDef> ReceiveSegment(byte[] data)
        {
            if (data == null)
            {
                return null;
            }
            // Frames that are not exactly 8 bytes are dropped with null, so they neither add data
            // nor advance the index.
            if (data.Length != 8)
            {
                return null;
            }
            List<CanMsgTypeDef> msgres = new List<CanMsgTypeDef>();
            // Only the last four bytes are payload: a frame 43 xx xx xx A B C D stores A B C D.
            Byte[] msgdata = { data[4], data[5], data[6], data[7] };
            byte devCan_Txid = (byte)this._Node.Rxcan_id;
            // A missing source, or one with no data list, is replaced by a new DataSec seeded with
            // this first segment.
            if ((this._TaskPackage._DataSec == null) || (this._TaskPackage._DataSec._data == null))
            {
                this._TaskPackage._DataSec = new DataSec(msgdata, (ushort)msgdata.Length);
            }
            else
            {
                this._TaskPackage._DataSec._data.AddRange(msgdata);
            }
            // The stored byte count is compared with _sectionTotal, so completion means that many
            // bytes have arrived, not that many segments.
            if (this._TaskPackage._DataSec._data.Count >= this._TaskPackage._DataSec._sectionTotal)
            {
                optionRespDescBusy(String.Format("命令（{0:X}#{1})已处理完成", this._TaskPackage.SDOCommand, this._TaskPackage._Package));
                this._TaskPackage._DataSec.isFinish = true;
                // Snapshot of all collected bytes; it is read later by SplitStatusBuffer and
                // GetStatusItem.
                EBCStatusBuf = this._TaskPackage._DataSec._data.ToArray();

            }
            else
            {
                // The index moves first, so the request names the segment after the one stored.
                this._TaskPackage._DataSec._currentSecIndex++;
                msgres.Add(this._TaskPackage.optionDataFill(this._TaskPackage._DataSec._currentSecIndex,
                    0, null, this.enableFeedback, this._Node.can_id, 1, devCan_Txid));
                optionRespDescBusy(String.Format("命令（{0:X}#{1})分段数据已接收{2}/{3}", this._TaskPackage.SDOCommand, this._TaskPackage._Package, this._TaskPackage._DataSec._data.Count, this._TaskPackage._DataSec._sectionTotal));
            }
            // Returns an empty list once the block is complete, so no further request goes out.
            return msgres;
        }

        /// <summary>
        /// Copies every byte from offset 3 on. It returns them only when their count is a multiple
        /// of 7: j counts 1 to 7 within each group, y holds the first three bytes of the open group
        /// and is cleared when the group closes. Length 10 gives 7 bytes, returned; length 11 gives
        /// 8, leaving one byte in y, so null. Lengths 2 and 3 give an empty array, and 0 or 1 give
        /// null.
        /// </summary>
        private byte[] ExtractPayload(byte[] data)
        {
            if (data == null)
            {
                return null;
            }

            if (data.Length <= 1)
            {
                return null;
            }
            else
            {
                List<byte> x = new List<byte>();
                List<byte> y = new List<byte>();
                for (int i = 3, j = 1; i < data.Length; i++, j++)
                {
                    x.Add(data[i]);
                    if (j <= 3)
                    { y.Add(data[i]); }
                    if (j == 7)
                    {
                        j = 0;
                        y.Clear();

                    }
                }

                if (y.Count <= 0)
                {
                    return x.ToArray();
                }
                else
                {
                    return null;
                }
            }
        }


        /// <summary>
        /// Cuts at most the first 20 bytes of EBCStatusBuf into groups of seven. A buffer of 20 or
        /// more bytes gives groups of 7, 7 and 6; a 9-byte buffer gives 7 and 2. A null or empty
        /// buffer returns null, not an empty list.
        /// </summary>
        private List<byte[]> SplitStatusBuffer()
        {
            List<byte[]> vm = new List<byte[]>();
            if (EBCStatusBuf == null)
            {
                return null;
            }
            if (EBCStatusBuf.Length <= 0)
            {
                return null;
            }
            List<byte> x = new List<byte>();
            List<byte> y = new List<byte>();
            for (int i = 0, j = 1; i < EBCStatusBuf.Length; i++, j++)
            {
                if (i >= 20) break;
                x.Add(EBCStatusBuf[i]);
                if (j <= 3)
                { y.Add(EBCStatusBuf[i]); }
                if (j == 7)
                {
                    j = 0;
                    y.Clear();
                    vm.Add(x.ToArray());
                    x.Clear();
                }
            }
            if (x.Count > 0)
            {
                vm.Add(x.ToArray());
            }
            return vm;
        }

        private byte[] GetStatusItem(int index)
        {
            if (EBCStatusBuf == null)
            {
                return null;
            }

            if (EBCStatusBuf.Length <= 0)
            {
                return null;
            }
            // Indices 0 to 9 are accepted. Index 9 reads up to offset 41, so the buffer needs at
            // least 42 bytes for that call.
            if (index > 9)
            {
                return null;
            }
            return new byte[] { 0, EBCStatusBuf[index * 4 + 3], EBCStatusBuf[(index * 4 + 0) + 3], EBCStatusBuf[(index * 4 + 1) + 3], EBCStatusBuf[(index * 4 + 2) + 3] };//按索引增大，长度对应
        }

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
