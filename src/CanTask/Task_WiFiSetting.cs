/*
 * Reads the SSID and password from the node over CAN frames tagged cmd_rdwifisetting, and answers
 * with a write sequence carrying a new random password. MsgReceived moves msnowidx through the
 * SSID bytes and then the password bytes, each run ended by a 0xFF byte. The values are stored in
 * the shared BrainServer.BServerCollection.msAppinf. One more frame triggers RndNewPass and the
 * copy into data_password, then returns the frames from getSsidFrames, which also appends
 * getPasswordFrames. Progress goes out as text through WarningInf.
 */
using elviZoPorts.CANFormat;
using elviZoPorts.CAN;
using EcuFormats;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using elviZoPorts.Net;


namespace gardaTo.CanTask
{
    public class Task_WiFiSetting : CmdTaskBase
    {
        /// <summary>
        /// Step: 1 reads the SSID, 11 drops one frame, 2 reads the password, and 22 builds the
        /// write frames; -1 has no case, so every later frame returns null.
        /// </summary>
        private int msnowidx;
        private int msprocstart = 1;

        /// <summary>
        /// Bytes of the field being read, gathered across frames until a 0xFF and cleared once the
        /// field is stored.
        /// </summary>
        private List<byte> mrawdata = new List<byte>();

        public Task_WiFiSetting(TaskPackage rcmdpackage)
        {
            msonnode = rcmdpackage.OnNode;
            msnowidx = msprocstart;
            WarningInf.NotifyText("00: Read Setting");
        }


        //-------------

        public override List<CanMsgTypeDef> MsgReceived(CanMsgTypeDef canmsg)
        {
            // Frames of other commands return null and leave the state unchanged.
            if ((canmsg.FrameData[1] & 0xFF) != NetSrv.cmd_rdwifisetting) return null;
            List<CanMsgTypeDef> retmsg = null;
            APInf msap = BrainServer.BServerCollection.msAppinf;
            bool found_ff;
            switch (msnowidx)
            {
                case 1:
                    // Byte 2 equal to 1 skips the SSID: nothing is stored for it, and step 11
                    // drops the next frame before the password is read.
                    if ((canmsg.FrameData[2] & 0xFF) == 1) 
                    {
                        msnowidx = 11;
                        break;
                    }
                                            

                    found_ff = false;
                    // Bytes from index 3 on are kept up to the first 0xFF, which ends the field,
                    // and any bytes after it in the same frame are dropped. A frame with no 0xFF
                    // stays in step 1 and adds all its bytes.
                    for (int i = 3; i < NetSrv.can_fixCount; i++)
                    {                      
                        if (canmsg.FrameData[i] == 0xFF)
                        {
                            found_ff = true;
                            // The SSID read is kept, at most 32 bytes, so it is the one written back.
                            msap.data_ssid = copyBytes(mrawdata.ToArray(), 0, Math.Min(msap.data_ssidSize, 32));
                            break;
                        }
                        mrawdata.Add(canmsg.FrameData[i]);
                    }
                    if (found_ff)
                    {
                        WarningInf.NotifyText("11: New SSID : " + msap.ssid + " | " + msap.data_ssidSize);
                        msnowidx = 2;
                        mrawdata.Clear();
                        break;
                    }
                    break;
                case 2:
                    found_ff = false;
                    for (int i = 3; i < NetSrv.can_fixCount; i++)
                    {
                        if (canmsg.FrameData[i] == 0xFF)
                        {
                            found_ff = true;
                            // copyBytes pads with zeros or cuts to the length asked for: 10 bytes
                            // read with data_passSize 16 give 16 bytes, the last 6 zero.
                            msap.data_password = copyBytes(mrawdata.ToArray(), 0, Math.Min(msap.data_passSize, 64));
                            break;
                        }
                        mrawdata.Add(canmsg.FrameData[i]);
                    }
                    if (found_ff)
                    {
                        WarningInf.NotifyText("22: New Pass : " + msap.encryption + " | " + msap.data_passSize);
                        mrawdata.Clear();
                        msnowidx = 22;
                        break;
                    }
                    break;
                case 11:
                    msnowidx = 2;
                    break;

                case 22:
                        // Any cmd_rdwifisetting frame reaching this step triggers the write, and
                        // its content is not read.
                        mrawdata.Clear();
                        RndNewPass();
                        // Only data_passSize bytes of the 64-byte new password are copied, so
                        // data_passSize must not exceed 64 or the length of data_password, or
                        // BlockCopy throws.
                        Buffer.BlockCopy(msap.pass, 0, msap.data_password, 0, msap.data_passSize);
                        // The whole write sequence is returned as one list.
                        retmsg = getSsidFrames(msap);
                        msnowidx = -1;
                    break;
            }
            return retmsg;
        }

        //----------

        /// <summary>
        /// Puts a new random password of letters and digits in msAppinf.pass, zero-filled to 64 bytes.
        /// </summary>
        private void RndNewPass()
        {
            // Each of the 16 characters is drawn from the 62 listed by the cryptographic
            // generator.
            string np = RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", 16);
            byte[] pass = new byte[64];
            Encoding.ASCII.GetBytes(np, 0, np.Length, pass, 0);
            BrainServer.BServerCollection.msAppinf.pass = pass;
        }

        private byte[] copyBytes(byte[] src, int offsetBytes, int bytelengthtocopy)
        {
            // The result always has the length asked for. With offset 0, as in every call here, a
            // shorter src leaves the rest zero and a longer one is cut.
            byte[] results = new byte[bytelengthtocopy];
            Buffer.BlockCopy(src, offsetBytes, results, 0, Math.Min(src.Length, bytelengthtocopy));
            return results;
        }

        private List<CanMsgTypeDef> getSsidFrames(APInf p) //send name frame
        {
            var x5 = new List<byte>
            {
                 NetSrv.cmd_wrwifisetting, 0x12
            };
            // Payload bytes per data frame: can_fixCount minus the two command bytes.
            int uncount = NetSrv.can_fixCount - x5.Count;
            // The frame count is count / uncount rounded up; a 32-byte SSID gives 6 frames.
            int namelens = p.msdata_ssid.Count;
            namelens += uncount - 1;
            namelens = namelens / uncount;

            CanMsgTypeDef cN = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit);
            CanMsgTypeDef cZ = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, new List<byte> { NetSrv.cmd_wrwifisetting, 0x20 }, NetSrv.extframebit);

            int orgayidx = 0;
            List<CanMsgTypeDef> retm = new List<CanMsgTypeDef> { cN };
            for (int i = 0; i < namelens; i++)
            {
                var g5 = new List<byte>();
                for (int j = 0; j < uncount; j++)
                {
                    if (orgayidx < p.msdata_ssid.Count)
                        g5.Add(p.msdata_ssid[orgayidx]);
                    else
                        g5.Add(0xFF);
                    orgayidx++;
                }
                retm.Add(CanTaskResource.getCan_Message(0x1FF10041, g5, NetSrv.extframebit));
            }
            // Order on the wire: the 0x12 frame, the SSID data frames, the 0x20 frame, then the
            // password frames in the same layout with 0x13 and 0x21.
            retm.Add(cZ);
            retm.AddRange(getPasswordFrames(p));
            return retm;
        }
        private List<CanMsgTypeDef> getPasswordFrames(APInf p) //send pass frame
        {
            var x5 = new List<byte>
            {
                 NetSrv.cmd_wrwifisetting, 0x13
            };
            int uncount = NetSrv.can_fixCount - x5.Count;
            int namelens = p.msdata_password.Count;
            // The frame count is rounded up as well, so the last part frame is sent; 64 bytes give
            // 11 frames.
            namelens = (namelens + uncount - 1) / uncount;

            CanMsgTypeDef cN = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, x5, NetSrv.extframebit);
            CanMsgTypeDef cZ = CanTaskResource.getCan_Message(NetSrv.can_rw_tx_id, new List<byte> { NetSrv.cmd_wrwifisetting, 0x21 }, NetSrv.extframebit);

            int orgayidx = 0;
            List<CanMsgTypeDef> retm = new List<CanMsgTypeDef> { cN };            
            for (int i = 0;i< namelens;i++)
            {
                var g5 = new List<byte>();
                for(int j = 0;j< uncount;j++)
                {
                    // Bytes at index data_passSize or above go out as 0xFF even when
                    // msdata_password holds more.
                    if (orgayidx < p.data_passSize)
                        g5.Add(p.msdata_password[orgayidx]);
                    else
                        g5.Add(0xFF);
                    orgayidx++;
                }                
                retm.Add(CanTaskResource.getCan_Message(0x1FF10041, g5, NetSrv.extframebit));
            }
            retm.Add(cZ);          
            return retm;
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
