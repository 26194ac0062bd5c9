/*
 * Reads the node's I/O configuration back as 64-byte blocks in frames tagged cmd_reqioconfig, and
 * stores each block in the shared input or output settings object. A first input block (0x3C) or
 * output block (0x3E) is stored, and a follow-up request for block 0x61 or 0x81 is returned
 * together with the frames built from the data. The reply to that request completes the task.
 * MsgReceived keeps its position in msnowproc, and mrawdata collects the bytes of the block in
 * progress.
 */
using elviZoPorts.CANFormat;
using elviZoPorts.CAN;
using EcuFormats;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace gardaTo.CanTask
{
    public class Task_ReadbackIOConfig : CmdTaskBase
    {
        /// <summary>
        /// Step: 1 waits for a first block, 2 collects bytes, and 3 or 4 wait for the follow-up
        /// after an input or output block; -1 has no case, so every later frame returns null.
        /// </summary>
        private int msnowproc;
        private int msprocstart = 1;

        /// <summary>
        /// Bytes of the block in progress, trimmed to exactly 64 before they are stored.
        /// </summary>
        private List<byte> mrawdata = new List<byte>();

        /// <summary>
        /// Byte-2 ids of the first input and output blocks; each one is answered with a request for
        /// block 0x61 or 0x81.
        /// </summary>
        private const byte ioin_conf = 0x3C;
        private const byte ioout_conf = 0x3E;

        public Task_ReadbackIOConfig(TaskPackage rcmdpackage)
        {
            msonnode = rcmdpackage.OnNode;
            msnowproc = msprocstart;
        }


        //-------------

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // Frames of other commands return null and leave the state unchanged.
            if ((canmsg.FrameData[1] & 0xFF) != NetSrv.cmd_reqioconfig) return null;
            List<CanMsgTypeDef> retmsg = null;
            switch (msnowproc)
            {
                case 1:
                case 3:
                case 4:
                    // States 3 and 4 wait for the second block, which starts like the first.
                    mrawdata.Clear();
                    for (int i = 3; i < NetSrv.can_fixCount; i++)
                    {
                        mrawdata.Add(canmsg.FrameData[i]);
                    }
                    msnowproc = 2;
                    break;
                case 2:
                    
                    for (int i = 3; i < NetSrv.can_fixCount; i++)
                    {
                        mrawdata.Add(canmsg.FrameData[i]);
                    }
                    // A block is complete once it holds 64 bytes; with 5 bytes per frame that is
                    // at 65, and the last frame's fifth byte is not part of the block.
                    if (mrawdata.Count >= 64)
                    {
                        // This way setRawData always receives exactly 64 bytes.
                        mrawdata.RemoveRange(64, mrawdata.Count - 64);
                        retmsg = new List<CanMsgTypeDef>();

                        CanMsgTypeDef doneret;
                        // Byte 2 of the completing frame names the block. An id not listed returns
                        // an empty list and stays in step 2 with the buffer still full, so the
                        // next frame only adds to it.
                        switch (canmsg.FrameData[2])
                        {
                            case ioin_conf:
                                // Input block: stored in msio_iSet, then the frame from maindata,
                                // if any, and the frames from processRdIOnconfig are queued.
                                CanNet.msio_iSet.setRawData(mrawdata);
                                doneret = maindata(CanNet.msio_iSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);

                                retmsg.AddRange(processRdIOnconfig(CanNet.msio_iSet));

                                // The request for block 0x61 is queued after the frames for the
                                // data just stored; step 3 then accepts its first frame.
                                retmsg.Add(getReqIOConfigCmd(0x61));
                                msnowproc = 3;
                                break;
                            case ioout_conf:
                                CanNet.msdionSet.setRawData(mrawdata);
                                doneret = maindata(CanNet.msdionSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);

                                retmsg.AddRange(processRdIOnconfig(CanNet.msdionSet));

                                // The output block is handled the same way, except that it
                                // requests block 0x81 and waits in step 4.
                                retmsg.Add(getReqIOConfigCmd(0x81));
                                msnowproc = 4;
                                break;
                            case 0x61:
                                CanNet.msio_iSet.setRawData(mrawdata);
                                doneret = maindata(CanNet.msio_iSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);

                                retmsg.AddRange(processRdIOnconfig(CanNet.msio_iSet));
                                // The follow-up block overwrites msio_iSet with the new 64 bytes
                                // and ends the task.
                                msnowproc = -1;
                                break;
                            case 0x81:
                                CanNet.msdionSet.setRawData(mrawdata);
                                doneret = maindata(CanNet.msdionSet);
                                if (doneret != null)
                                    retmsg.Add(doneret);

                                retmsg.AddRange(processRdIOnconfig(CanNet.msdionSet));
                                msnowproc = -1;
                                break;
                        }
                    }
                    break;
            }
            return retmsg;
        }

        //----------

        private CanMsgTypeDef getReqIOConfigCmd(int block)
        {
            
            // Request frame: cmd_reqioconfig followed by the block id as one byte, sent on
            // can_rw_tx_id with extframebit.
            List<byte> szd = new List<byte>
            {
                NetSrv.cmd_reqioconfig,
                (byte)block,
            };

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
