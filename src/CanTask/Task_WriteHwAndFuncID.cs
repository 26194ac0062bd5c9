/*
 * Sends a node its hardware data and function data as one packed stream of cmd_wrhw frames, all
 * written from the constructor. The constructor takes a byte array from the package's Info.
 * mergeHwAndFunc joins its first 24 bytes with the first 64 from msAppinf.GetFunc(). buildHwFrames
 * then turns the 88 bytes into frames with a byte-wise state machine kept in lastcode, and
 * canWriteData sends them in order. MsgReceived returns null, so the task takes no part in
 * replies.
 */
using elviZoPorts.CANFormat;
using elviZoPorts.CAN;
using EcuFormats;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Text;
using EcuFormats.Head;

namespace gardaTo.CanTask
{
    public class Task_WriteHwAndFuncID : CmdTaskBase
    {
        private int msnowidx = 0;

        public Task_WriteHwAndFuncID(TaskPackage rcmdpackage)
        {
            msonnode = rcmdpackage.OnNode;
            msnowidx = msprocstart;

            // Info must be a byte array of at least 24 bytes: another type makes the cast throw,
            // and a shorter array makes mergeHwAndFunc throw.
            byte[] hwdata = (byte[])rcmdpackage.Info;
            CanMsgTypeDef[] cmboard = buildHwFrames(hwdata).ToArray();
            foreach (var c in cmboard)
            {
                // Every frame is written at once, before any reply can reach the task.
                CanProtocol.Writing.canWriteData(c);
            }

        }

        //-------------

        private byte[] mergeHwAndFunc(byte[] hw, byte[] func)
        {
            // Fixed 88-byte layout: hw fills bytes 0–23 and func fills 24–87. Extra input bytes
            // are ignored, and fewer throw IndexOutOfRangeException.
            byte[] c = new byte[24 + 64];
            for (int i = 0; i < 24; i++)
            {
                c[i] = hw[i];
            }
            for (int i = 0; i < 64; i++)
            {
                c[i + 24] = func[i];
            }
            return c;
        }

        private List<CanMsgTypeDef> buildHwFrames(byte[] hwdata) //rc code
        {
            byte[] c = mergeHwAndFunc(hwdata, BrainServer.BServerCollection.msAppinf.GetFunc());
            byte lastcode = 0;  //1:00, 2:0F, 3: 20, 4: FF
            List<CanMsgTypeDef> cmbba = new List<CanMsgTypeDef>();
            var x5 = new List<byte>
            {
                 NetSrv.cmd_wrhw
            };
            // uncstop counts down the bytes of a 0x0F run; uncount adds up the zero bytes found in
            // g7 at the end of each run.
            int uncstop = 0;
            int uncount = 0;

            // Bytes of the 0x0F runs, kept across runs.
            var g7 = new List<byte>();
            for (int i = 0; i < c.Length; i++)
            {
                switch (lastcode)
                {
                    // Step 0 always drops the current byte and moves to step 1; a 0x0F here only
                    // presets uncstop, which step 1 sets again for its own 0x0F.
                    case 0:
                        lastcode = c[i];
                        switch (lastcode)
                        {
                            case 0x00:
                                break;
                            case 0x0f:
                                uncstop = 7;
                                break;
                            case 0x20:
                                break;
                            case 0xFF:
                                break;
                        }
                        lastcode = 1;
                        break;
                    // Step 1 skips bytes until a 0x0F, 0x20 or 0xFF, which selects step 2, 3 or 4.
                    case 1: //00
                        if (c[i] != 0)
                        {
                            switch (c[i])
                            {
                                case 0x0f:
                                    lastcode = 2;
                                    uncstop = 7;
                                    break;
                                case 0x20:
                                    lastcode = 3;
                                    break;
                                case 0xFF:
                                    lastcode = 4;
                                    break;
                            }

                        }
                        // A zero or unlisted byte stays in the run and is skipped.
                        if (lastcode == 1) break;
                        StringBuilder szd = new StringBuilder();
                        // Before a marker the open frame gets 7 - i % 7 zeros, unless i is a
                        // multiple of 7. The count uses the position in c, not in x5: i = 10 adds
                        // 4.
                        if (i % 7 != 0) for (int j = 0; j < (7 - (i % 7)); j++) x5.Add(0);
                        foreach (var bx in x5)
                            szd.Append(bx.ToString("X2"));

                        // If x5's hex text equals this fixed string, the frame stays open, the
                        // marker is not read again, and the next byte is handled in the marker's
                        // step.
                        if (szd.ToString() != "0C1006800000000000")
                        {
                            // Both branches send x5, start a new frame and step i back, so the
                            // marker byte is read again in its new step.
                            if (x5.Count > 3 && x5[1] == 0x10 && x5[3] != 0x10)
                            {
                                cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));
                                x5 = new List<byte>
                                {
                                     NetSrv.cmd_wrhw
                                };
                                i -= 1;
                            }
                            else
                            {

                                cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));
                                x5 = new List<byte>
                                {
                                     NetSrv.cmd_wrhw
                                };
                                i -= 1;
                            }
                        }
                        break;
                    // Step 2 copies bytes unchanged and sends a frame whenever it reaches
                    // can_fixCount. With uncstop at 7, eight bytes pass before step 0 returns;
                    // after a flush these are the 0x0F marker and the seven bytes after it.
                    case 2: //0F -> 7
                        g7.Add(c[i]);
                        x5.Add(c[i]);
                        if (x5.Count >= NetSrv.can_fixCount)
                        {
                            cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));
                            x5 = new List<byte>
                                {
                                     NetSrv.cmd_wrhw
                                };
                        }
                        if (uncstop-- <= 0)
                        {
                            lastcode = 0;
                            g7.Reverse();
                            // At the end of a run g7 is reversed and its zeros are added to
                            // uncount.
                            foreach (byte b in g7) if (b == 0) uncount++;
                        }
                        break;
                    // Step 3, entered on a 0x20 marker, puts the value 7 in place of the marker
                    // and returns to step 0, which drops the byte that follows.
                    case 3:
                        x5.Add(7);
                        if (x5.Count >= NetSrv.can_fixCount)
                        {
                            cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));
                            x5 = new List<byte>
                                {
                                     NetSrv.cmd_wrhw
                                };

                        }
                        lastcode = 0;
                        break;
                    // Step 4, entered on 0xFF, puts 0xFF in and also returns to step 0.
                    case 4:
                        x5.Add(0xFF);
                        if (x5.Count >= NetSrv.can_fixCount)
                        {
                            cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));
                            x5 = new List<byte>
                                {
                                     NetSrv.cmd_wrhw
                                };

                        }
                        lastcode = 0;
                        break;
                }

            }
            StringBuilder sz = new StringBuilder();
            // Only when msEcuCode's length is not 10 is the open frame compared with a fixed hex
            // string. On a match it is replaced by a {cmd_wrhw, 0x06} frame and a fixed closing
            // frame.
            if (msdevinf.msEcuCode.Length != 10)
            {
                foreach (var bx in x5)
                    sz.Append(bx.ToString("X2"));
                switch (sz.ToString())
                {
                    case "0C1007101014040C":
                        x5 = new List<byte>
                        {
                            NetSrv.cmd_wrhw, 0x06
                        };
                        cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));

                        x5 = new List<byte>
                        {
                            NetSrv.cmd_wrhw, 0x00, 0x00, 0x00, 0x00, 0x00, 0x0c, 0x10
                        };
                        break;
                }

            }


            // The open frame is always sent last, even when it holds nothing but cmd_wrhw.
            cmbba.Add(CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit));


            return cmbba;
        }

        public override Task getTask()
        {
            return null;
        }

        /// <summary>
        /// Every reply returns null, because the frames were already written by the constructor.
        /// </summary>
        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            return null;
        }

        public override void TaskAbort()
        {
            
        }

        public override void Dispose()
        {
            
        }
    }
}
