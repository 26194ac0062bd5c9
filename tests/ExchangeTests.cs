/*
 * Feeds the request and section tasks one frame at a time, built with Frames.F, and checks the
 * frames each returns. It checks ids, command bytes and which section's bytes follow.
 * DataSec(data, n) splits the data into n equal sections, with a shorter last one. A task returns
 * null for a frame from another id or with a command it does not answer.
 */
using System.Collections.Generic;
using System.Linq;
using elviZoPorts.CANFormat;
using gardaTo.CanTask;
using gardaTo.Msg;
using Xunit;
using static gardaTo.Tests.Frames;

namespace gardaTo.Tests
{
    /// <summary>
    /// The request and section exchanges: a frame from the unit in, the frames to write out.
    /// </summary>
    public class ExchangeTests
    {
        [Fact]
        public void SdoFramesCarryTheCommandToTheNode()
        {
            TaskPackage p = new TaskPackage { SDOCommand = 0x40, _Package = new List<byte> { 1, 2 } };

            CanMsgTypeDef rx = new RxSDO(5, p);
            CanMsgTypeDef tx = new TxSDO(5, p);
            CanMsgTypeDef block = new DownloadBlockSDO(7, new byte[] { 9, 8 });

            // RxSDO and DownloadBlockSDO go to 0x600 plus the node, TxSDO to 0x580 plus the node,
            // and each carries the command byte and then the package.
            Assert.Equal(0x605, rx.can_id);
            Assert.Equal(new byte[] { 0x40, 1, 2 }, rx.FrameData);
            Assert.Equal(0x585, tx.can_id);
            Assert.Equal(new byte[] { 0x40, 1, 2 }, tx.FrameData);
            Assert.Equal(0x607, block.can_id);
            Assert.Equal(new byte[] { 9, 8 }, block.FrameData);
        }

        [Fact]
        public void CalibrationKeyAnswersWithThePackage()
        {
            TaskPackage p = new TaskPackage { PackageId = 0x1A5, _Package = new List<byte> { 0xA, 0xB } };
            Task_CalibrationKey t = new Task_CalibrationKey(p);

            // Only 0x73 from 0x713 is answered. 0x74, or the same byte from 0x714, returns null.
            List<CanMsgTypeDef> r = t.MsgReceived(F(0x713, 0x73));

            // PackageId 0x1A5 still gives reply id 0x625.
            Assert.Equal(0x625, Assert.Single(r).can_id);
            Assert.Equal(new byte[] { 0x2F, 0, 0, 0, 0xA, 0xB }, r[0].FrameData);
            Assert.Null(t.MsgReceived(F(0x713, 0x74)));
            Assert.Null(t.MsgReceived(F(0x714, 0x73)));
        }

        [Fact]
        public void BondingSendsThePackageThenEachSectionAskedFor()
        {
            TaskPackage p = new TaskPackage { PackageId = 0x25, _Package = new List<byte> { 0xA }, _DataSec = new DataSec(Seq(1, 10), 4) };
            Task_DeviceBonding t = new Task_DeviceBonding(p);

            // 0x74 sends 0x2F, 0, 0, 0 and the package, while 0xA0, n sends 0x23, n, 0, 0 and
            // section n. With 10 bytes in 4 sections, section 1 is 4, 5, 6 and section 3 is just
            // 10.
            Assert.Equal(new byte[] { 0x2F, 0, 0, 0, 0xA }, Assert.Single(t.MsgReceived(F(0x713, 0x74))).FrameData);
            Assert.Equal(new byte[] { 0x23, 1, 0, 0, 4, 5, 6 }, Assert.Single(t.MsgReceived(F(0x713, 0xA0, 1))).FrameData);
            Assert.Equal(new byte[] { 0x23, 3, 0, 0, 10 }, Assert.Single(t.MsgReceived(F(0x713, 0xA0, 3))).FrameData);
            // The last section finishes the transfer: nothing more is sent.
            Assert.Null(t.MsgReceived(F(0x713, 0xA0, 0)));
        }

        [Fact]
        public void DownloadSdoSendsTheSectionNamedInByteOne()
        {
            TaskPackage p = new TaskPackage { _Package = new List<byte> { 1 }, _DataSec = new DataSec(Seq(1, 8), 4) };
            // Node 5: the task listens on 0x585 and answers on 0x605.
            Task_DownloadSDO t = new Task_DownloadSDO(5, p);

            CanMsgTypeDef open = Assert.Single(t.MsgReceived(F(0x585, 0x74)));
            // Byte one, 2, selects the section (5, 6 of 8 bytes in 4), and the trailing bytes 0, 3
            // do not change the choice.
            CanMsgTypeDef sec = Assert.Single(t.MsgReceived(F(0x585, 0xA0, 2, 0, 3)));

            Assert.Equal(0x605, open.can_id);
            Assert.Equal(new byte[] { 0x85, 0, 0, 0, 1 }, open.FrameData);
            Assert.Equal(new byte[] { 0x85, 2, 0, 0, 5, 6 }, sec.FrameData);
        }

        [Fact]
        public void EcuUpgradeSendsTheSectionTheUnitNames()
        {
            TaskPackage p = new TaskPackage { PackageId = 0x25, _Package = new List<byte> { 7 }, _DataSec = new DataSec(Seq(1, 16), 8) };
            Task_EcuUpgrade t = new Task_EcuUpgrade(p);

            // 0x5F opens with command 0x30, and 0xA1, n asks for section n. 16 bytes in 8 sections
            // make section 2 equal 5, 6.
            Assert.Equal(new byte[] { 0x30, 0, 0, 0, 7 }, Assert.Single(t.MsgReceived(F(0x713, 0x5F))).FrameData);
            Assert.Equal(new byte[] { 0x30, 2, 0, 0, 5, 6 }, Assert.Single(t.MsgReceived(F(0x713, 0xA1, 2))).FrameData);
        }

        [Fact]
        public void Esp32ConfigStepsTheOpeningFrame()
        {
            TaskPackage p = new TaskPackage { SDOCommand = 0x22, _Package = Seq(0, 250).ToList() };
            Task_Esp32_Config t = new Task_Esp32_Config(3, p);

            // The first 0x44 from 0x583 returns the task's own can_msg, on 0x603 with first byte
            // 0x63.
            CanMsgTypeDef first = Assert.Single(t.MsgReceived(F(0x583, 0x44)));
            Assert.Same(t.can_msg, first);
            Assert.Equal(0x603, first.can_id);
            Assert.Equal(0x63, first.FrameData[0]);

            // A second 0x44 returns a frame with data_start 0xC4 and first byte 0xC3, and a frame
            // from 0x584 is ignored.
            CanMsgTypeDef second = Assert.Single(t.MsgReceived(F(0x583, 0x44)));
            Assert.Equal(0xC4u, second.data_start);
            Assert.Equal(0xC3, second.FrameData[0]);
            Assert.Null(t.MsgReceived(F(0x584, 0x44)));
        }

        [Fact]
        public void AmcMixFlashSendsBurstsAndPartTotals()
        {
            Requester req = new Requester();
            // 1300 bytes in 1300 sections give one byte per section, so section n carries byte n.
            TaskPackage p = new TaskPackage { PackageId = 0x25, _DataSec = new DataSec(Seq(0, 1300), 1300) };
            Task_AMCMixFlash_Process t = new Task_AMCMixFlash_Process(p) { _Requester = req };

            // 0x5F sends a burst of sections 0, 1 and 2.
            List<CanMsgTypeDef> burst = t.MsgReceived(F(0x713, 0x5F));
            Assert.Equal(new[] { 0, 1, 2 }, burst.Select(c => (int)c.FrameData[1]));
            Assert.Equal(new byte[] { 0x30, 2, 0, 0, 2 }, burst[2].FrameData);

            // 0x53, 1 reports "Part1Total:3" and sends sections 3 and 4, then 0x71 continues with
            // 5, 6 and 7.
            List<CanMsgTypeDef> part = t.MsgReceived(F(0x713, 0x53, 1));
            Assert.Contains("Part1Total:3", req.Texts);
            Assert.Equal(new[] { 3, 4 }, part.Select(c => (int)c.FrameData[1]));

            List<CanMsgTypeDef> next = t.MsgReceived(F(0x713, 0x71));
            Assert.Equal(new[] { 5, 6, 7 }, next.Select(c => (int)c.FrameData[1]));
        }

        [Fact]
        public void EcuStatusAsksForEachNextSegmentAndKeepsTheBytes()
        {
            // An empty DataSec of 20 sections gathers the unit's bytes instead of sending them.
            TaskPackage p = new TaskPackage { _DataSec = new DataSec(new byte[0], 20) };
            Task_EcuStatus t = new Task_EcuStatus(0x13, p);

            for (int k = 0; k < 4; k++)
            {
                // Each 0x43 frame carries four data bytes, and the task asks node 0x13 on 0x613
                // for the next segment with 0x93, k + 1, 0, 0.
                CanMsgTypeDef ask = Assert.Single(t.MsgReceived(F(0x713, 0x43, 0, 0, 0, (byte)(4 * k), (byte)(4 * k + 1), (byte)(4 * k + 2), (byte)(4 * k + 3))));
                Assert.Equal(0x613, ask.can_id);
                Assert.Equal(new byte[] { 0x93, (byte)(k + 1), 0, 0 }, ask.FrameData);
            }
            // The fifth frame completes 20 bytes, so the reply list is empty and the DataSec is
            // finished with bytes 0 to 19.
            Assert.Empty(t.MsgReceived(F(0x713, 0x43, 0, 0, 0, 16, 17, 18, 19)));

            Assert.True(p._DataSec.isFinish);
            Assert.Equal(Seq(0, 20), p._DataSec._data.ToArray());
        }
    }
}
