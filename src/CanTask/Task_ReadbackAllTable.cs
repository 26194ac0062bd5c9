/*
 * Collects one table that the node sends back as a run of frames tagged cmd_rdtablework, and
 * stores it in the shared CanNet objects. MsgReceived is a small state machine. The first frame
 * names the table in byte 2 and starts the buffer, and the continuation frames add their payload.
 * On the twentieth continuation frame the buffer goes to the settings object or analog list chosen
 * by the table id. The frames that maindata or processRdIOnnalog build from the stored data are
 * returned to be sent.
 */
using elviZoPorts.CANFormat;
using elviZoPorts.CAN;
using EcuFormats;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_ReadbackAllTable : CmdTaskBase
    {
        /// <summary>
        /// Current step: 1 waits for the first frame, 2 collects continuation frames, and 3 means a
        /// table was stored; step 3 has no case, so every later frame returns null.
        /// </summary>
        private int msnowproc;

        private int msprocstart = 1;
        /// <summary>
        /// Table id taken from byte 2 of the first frame; it decides where the finished buffer is
        /// stored.
        /// </summary>
        private int mstable = 1;
        /// <summary>
        /// Continuation frames seen in step 2, counted from 0, so the buffer is handed over when it
        /// reads 19.
        /// </summary>
        private int msindex = 0;

        /// <summary>
        /// Payload of the current table, cleared whenever a first frame arrives.
        /// </summary>
        private List<byte> mrawdata = new List<byte>();

        public Task_ReadbackAllTable(TaskPackage rcmdpackage)
        {
            msonnode = rcmdpackage.OnNode;
            msnowproc = msprocstart;
        }


        //-------------

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // Frames of any other command are not part of this readback; they return null and
            // leave the state as it is.
            if ((canmsg.FrameData[1] & 0xFF) != NetSrv.cmd_rdtablework) return null;
            List<CanMsgTypeDef> retmsg = null;
            switch (msnowproc)
            {
                case 1:
                    mstable = canmsg.FrameData[2];
                    msindex = 0;
                    mrawdata.Clear();

                    // The first frame has the table id in byte 2, so its payload starts at byte 3:
                    // five bytes if can_fixCount is 8.
                    for (int i = 3; i < NetSrv.can_fixCount; i++)
                    {
                        mrawdata.Add(canmsg.FrameData[i]);
                    }
                    msnowproc = 2;
                    break;
                case 2:
                    
                    // Continuation frames carry no table id, so their payload starts at byte 2:
                    // six bytes if can_fixCount is 8.
                    for (int i = 2; i < NetSrv.can_fixCount; i++)
                    {
                        mrawdata.Add(canmsg.FrameData[i]);
                    }
                 
                    // With 8-byte frames the buffer now holds 5 + 20 × 6 = 125 bytes.
                    if (msindex == 19)
                    {
                        retmsg = new List<CanMsgTypeDef>();

                        CanMsgTypeDef doneret;
                        // An id not listed here returns an empty list and stays in step 2, and
                        // since msindex is already past 19, no later frame completes the table.
                        switch (mstable)
                        {
                            case 0x40:
                                // The whole buffer goes to the shared main settings object, and
                                // maindata then builds the frame to send from it, or null.
                                CanNet.msmainSet.setRawData(mrawdata);
                                doneret = maindata(CanNet.msmainSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);
                                msnowproc = 3;
                                break;
                            case 0x60:
                                CanNet.msio_iSet.setRawData(mrawdata);                               
                                doneret = maindata(CanNet.msio_iSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);
                                msnowproc = 3;
                                break;
                            case 0x80:
                                CanNet.msdionSet.setRawData(mrawdata);
                                doneret = maindata(CanNet.msdionSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);
                                msnowproc = 3;
                                break;
                            case 0xc0:
                                {
                                    CanNet.msioana0.Clear();
                                    // The buffer is read as 32-bit values every 4 bytes in host
                                    // byte order, and a trailing 1 to 3 bytes are left out, so 125
                                    // bytes give 31 values.
                                    for (int i = 0; i <= mrawdata.Count - 4; i += 4)
                                    {
                                        CanNet.msioana0.Add(BitConverter.ToUInt32(mrawdata.ToArray(), i));
                                    }
                                    msnowproc = 3;
                                    // The frames built by processRdIOnnalog from the new values
                                    // are returned to be sent.
                                    retmsg.AddRange(processRdIOnnalog(CanNet.msioana0));
                                    break;
                                }
                            case 0xc1:
                                CanNet.msioana1.Clear();
                                for (int i = 0; i <= mrawdata.Count - 4; i += 4)
                                {
                                    CanNet.msioana1.Add(BitConverter.ToUInt32(mrawdata.ToArray(), i));
                                }
                                msnowproc = 3;
                                retmsg.AddRange(processRdIOnnalog(CanNet.msioana1));
                                break;
                            case 0xc2:
                                CanNet.msioana2.Clear();
                                for (int i = 0; i <= mrawdata.Count - 4; i += 4)
                                {
                                    CanNet.msioana2.Add(BitConverter.ToUInt32(mrawdata.ToArray(), i));
                                }
                                msnowproc = 3;
                                retmsg.AddRange(processRdIOnnalog(CanNet.msioana2));
                                break;
                            case 0xc3:
                                CanNet.msioana3.Clear();
                                for (int i = 0; i <= mrawdata.Count - 4; i += 4)
                                {
                                    CanNet.msioana3.Add(BitConverter.ToUInt32(mrawdata.ToArray(), i));
                                }
                                msnowproc = 3;
                                retmsg.AddRange(processRdIOnnalog(CanNet.msioana3));
                                break;
                        }
                    }
                    // The counter also moves on for the completing frame itself.
                    msindex++;
                    break;
            }
            return retmsg;
        }

        //----------

        private CanMsgTypeDef getReadTableCmd(int offset)
        {
            
            // The table id requested is the current table plus offset, truncated to a byte.
            List<byte> szd = new List<byte>
            {
                NetSrv.cmd_rdtable,
                (byte)(mstable+offset)
            };
            // Sent on can_rw_tx_id with extframebit. For example, mstable 0xC0 with offset 1 asks
            // for table 0xC1, while 0xFF plus 1 wraps to 0x00.
            return CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, szd, NetSrv.extframebit);
        }
        //-----------

        public override void Dispose()
        {
            
        }

        //-----------

        public override Task getTask()
        {
            return null;
        }

        public override void TaskAbort()
        {
           
        }
    }
}
