/*
 * Programs software into the node over CAN as a chain of steps, moving one step for each received
 * frame. MsgReceived switches on msnowproc and runs these steps in order: send the boot key, check
 * that the node is still in boot, erase, write zone 1 and then zone 2 through getNextFlashcmd,
 * write two header frames, reset the node and report completion. Flash data comes from mssoxdata
 * and the boot key from the shared CanNet.msmainSet. Progress goes to msprocess as msfinalidx out
 * of mslengstep, and status goes out as WarningInf events. A failed check sets msnowproc to -1,
 * after which every frame returns null, as it also does after the last step.
 */
using EcuFormats;
using EcuFormats.Head;
using EcuFormats.Sox;
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;


namespace gardaTo.CanTask
{
    public class Task_SOFFlash_Process : CmdTaskBase
    {
        private int msnowproc;

        /// <summary>
        /// msprocstart comes from the base class; the switch only has steps 0x40 to 0x54, so any
        /// other value makes every call return null.
        /// </summary>
        public Task_SOFFlash_Process(TaskPackage SofPackage) : base(SofPackage)
        {
            msnowproc = msprocstart;
            msonnode = SofPackage.OnNode;
        }

        //-------------

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // No command byte is checked, so any frame passed in counts as the reply that moves
            // the current step on.
            List<CanMsgTypeDef> retmsg = null;
            switch (msnowproc) 
            {
                case 0x40: //send bootkey
                {
                    msfinalidx++;
                    // Steps add 1, 16, 18 or 64 to msfinalidx, and step 0x54 sets it straight to
                    // mslengstep.
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    msnowproc = 0x41; //to reqdotnowpage
                    CanMsgTypeDef bootkey = getBootKeyCMD_x40(CanNet.msmainSet.x04_BootKey_0);
                    // The boot key frame and a request built from cmd_reqsofts and 1 are returned
                    // in that order; the reply is read in step 0x41.
                    CanMsgTypeDef reqnowpage = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, new List<byte> { NetSrv.cmd_reqsofts, 1}, NetSrv.extframebit);
                    retmsg = new List<CanMsgTypeDef> { bootkey, reqnowpage };
                    break;
                }
                case 0x41: //check still in boot
                    // The reply is parsed into the shared msExtendSys. If it no longer reports
                    // work_in_boot, the task fails with CanReportBootFaild and sends nothing.
                    CanNet.msExtendSys.setRawData(canmsg.FrameData);
                    if (!CanNet.msExtendSys.work_in_boot)
                    {
                        processevent(EventCodes.CanReportBootFaild, canmsg);
                        msnowproc = -1;
                        break;
                    }

                    msfinalidx++;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);

                    // Step 0x42 is passed over here: the erase command goes out now, and its reply
                    // is checked in 0x43.
                    msnowproc = 0x43; //then in to erase

                    retmsg = new List<CanMsgTypeDef> { getEraseCMD_x42() };
                    break;

                case 0x42://send erase
                    WarningInf.NotifyEvent(EventCodes.CanEraseED);
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    msnowproc = 0x43;
                    break;
                case 0x43: //send 0
                    //check erase
                    if (canmsg.FrameData == null) break;
                    // A null FrameData leaves the step as it is, so the next frame is checked
                    // instead. Bytes 2 and 3 both 0xFF mean CanEraseFail, and a byte 2 other than
                    // 0x40 means CanSOFTFileNotMatch.
                    if ((canmsg.FrameData[2] == 0xFF) && (canmsg.FrameData[3] == 0xFF))
                    {
                        processevent(EventCodes.CanEraseFail, canmsg);
                        msnowproc = -1;
                        break;
                    }
                    if (canmsg.FrameData[2] != 0x40)
                    {
                        processevent(EventCodes.CanSOFTFileNotMatch, canmsg);
                        msnowproc = -1;
                        break;
                    }
                    
                    WarningInf.NotifyEvent(EventCodes.CanEraseOK);
              

                    // The opening zone 1 frame is cmd_assist and 0, then the zone's FirstData,
                    // then a closing 0.
                    List<byte> d43 = new List<byte>
                    {
                        NetSrv.cmd_assist,
                        0
                    };
                    d43.AddRange(mssoxdata.Zone1.FirstData);
                    d43.Add(0);
                    msfinalidx++;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    CanMsgTypeDef write1 = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d43, NetSrv.extframebit);
                    msnowproc = 0x44;
                    retmsg = new List<CanMsgTypeDef> { write1 };

                    break;
                case 0x44:
                    // While zone 1 reports IN_ERASE the step moves to 0x45 with
                    // getNextFlashcmd(0x44, 0). Any other status sends getNextFlashcmd(0x45, 0)
                    // and repeats this step on the next frame.
                    if (mssoxdata.Zone1.Status == FlashZone.FlashStatus.IN_ERASE) //wait erase to done
                    {
                        msnowproc = 0x45; //erase done then go
                        retmsg = new List<CanMsgTypeDef> { getNextFlashcmd(0x44, 0) };
                        break;
                    }
                    retmsg = new List<CanMsgTypeDef> { getNextFlashcmd(0x45, 0) };
                    break;
                case 0x45:
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    msnowproc = 0x46; //send first done , go to send zone2
                    retmsg = new List<CanMsgTypeDef> { getNextFlashcmd(0x46, 1) };
                    break;

                case 0x46:
                    // Zone 2 follows the same rule, moving on to 0x47.
                    if (mssoxdata.Zone2.Status == FlashZone.FlashStatus.IN_ERASE) //wait erase to done
                    {
                        msnowproc = 0x47; //erase done then go
                        retmsg = new List<CanMsgTypeDef> { getNextFlashcmd(0x46, 1) };
                        break;
                    }
                    retmsg = new List<CanMsgTypeDef> { getNextFlashcmd(0x47, 1) };
                    break;
                case 0x47:
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    //now zone1 done , zone2 on going
                    msnowproc = 0x48; //go to processing zone2
                    // No frame is returned here; the next received frame starts step 0x48.
                    break;
                case 0x48:
                    // Progress grows by 64 for every frame in this step, so the sum depends on how
                    // many frames zone 2 takes.
                    msfinalidx += 64;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    // The step moves on only when both zones report DONE, and a
                    // getNextFlashcmd(0x48, 1) frame is still sent on that last pass.
                    if (mssoxdata.Zone2.Status == FlashZone.FlashStatus.DONE && mssoxdata.Zone1.Status == FlashZone.FlashStatus.DONE)
                        msnowproc = 0x49;

                    retmsg = new List<CanMsgTypeDef> { getNextFlashcmd(0x48, 1) };
                    break;

                case 0x49:
                    List<byte> d49 = new List<byte>
                    {
                        NetSrv.cmd_assist,
                        3
                    };
                    // The zone 2 frame is cmd_assist and 3, then zone 2's FirstData, then 0.
                    d49.AddRange(mssoxdata.Zone2.FirstData);
                    d49.Add(0);
                    CanMsgTypeDef write1048 = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d49, NetSrv.extframebit);
                    WarningInf.NotifyEvent(EventCodes.CanWriteFL1048);
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    msnowproc = 0x50; //then write zone2_k4
                    retmsg = new List<CanMsgTypeDef> { write1048 };
                    break;
                case 0x50:
                    WarningInf.NotifyEvent(EventCodes.CanWriteK4SOFT);
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    // This frame uses id 0x00000100 and false instead of can_rw_tx_id and
                    // extframebit.
                    retmsg = new List<CanMsgTypeDef> {CanTaskResource.getCan_Message(0x00000100, new List<byte> { 0x03, 0x00, 0x05 }, false) };
                    msnowproc = 0x51;
                    break;
                case 0x51:
                    List<byte> d49write2 = new List<byte>
                    {
                        NetSrv.cmd_assist,
                        0x00
                    };
                    // The header of the block stored under "k4file" sits between cmd_assist, 0 and
                    // a closing 0. The cast throws if GetRaw returns an object of another type.
                    d49write2.AddRange(((K4Block)mssoxdata.GetRaw("k4file")).Header);
                    d49write2.Add(0);
                    CanMsgTypeDef write2048 = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d49write2, NetSrv.extframebit);
                   
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    msnowproc = 0x52; //then write zone2_k4
                    retmsg = new List<CanMsgTypeDef> { write2048 };
                    break;
                case 0x52:
                    WarningInf.NotifyEvent(EventCodes.CanResetECU);
                    msfinalidx += 16;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    retmsg = new List<CanMsgTypeDef> { getECUResetCMD_x70() };
                    msnowproc = 0x53;
                    break;
                case 0x53:
                    // No frame is returned; step 0x54 then sets progress to the full mslengstep,
                    // whatever the sum has reached.
                    msfinalidx += 18;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    msnowproc = 0x54;
                    break;
                case 0x54:
                    msfinalidx = mslengstep;
                    msprocess?.Invoke(CanProtocol.nullmsg, msfinalidx, mslengstep);
                    // Step 0x55 has no case, so every later frame returns null.
                    reportResualt(new string[] {"Program Done!"}, true);
                    msnowproc = 0x55;
                    break;
            }

            return retmsg;
        }
        //----------

        public static CanMsgTypeDef getBootKeyCMD_x40(long key)
        {
            // Only the 8 key bytes after the 3 header bytes are reversed.
            var d40 = new List<byte>
            {
                NetSrv.cmd_assist,
                0x13,
                0x02,
            };
            d40.AddRange(BitConverter.GetBytes(key));
            // On a little-endian host this puts the most significant key byte first: key
            // 0x0102030405060708 gives 01 02 … 08 after the three header bytes.
            d40.Reverse(3, 8);
            return CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d40, NetSrv.extframebit);
        }
        /// <summary>
        /// A fixed five-byte command, built anew on each call.
        /// </summary>
        public static CanMsgTypeDef getEraseCMD_x42()  //using no page to erase
        {
            var d42 = new List<byte>
            {
                NetSrv.cmd_assist,
                0x10,
                0x02,
                0x00,
                0xFF
            };
            return CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d42, NetSrv.extframebit);
        }
        public static CanMsgTypeDef getECUResetCMD_x70()
        {
            var d70 = new List<byte>
            {
                NetSrv.cmd_assist,
                0x01,
                0x02,
                0x02, 
                0x04
            };
            return CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, d70, NetSrv.extframebit);
        }

        private K4Block parseSoft1048Block()
        {
            byte[] pData = mssoxdata.GetData("soft1048");

            // The bytes stored under "soft1048" are parsed with K4Block.ParseK4Block, with fixed
            // size and address arguments.
            return K4Block.ParseK4Block(pData, 1048, 0x10AB8000, 0, 0);
        }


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

        private void notifyFlashZone2(FlashZone p)
        {
            // The zone's ToString text is posted as a ProgramPara event under flashzone2;
            // notifyFlashZone1 does the same for a K4Block under flashzone1.
            WarningInf.NotifyEvent(EventCodes.ProgramPara("flashzone2", p.ToString()));
        }

        private void notifyFlashZone1(K4Block p)
        {
            WarningInf.NotifyEvent(EventCodes.ProgramPara("flashzone1", p.ToString()));
        }
    }

}
