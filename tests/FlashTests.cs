/*
 * Runs the SOF flash task through its whole reply sequence and checks that it stops for good on
 * each bad reply. It steps a flash zone through READY, IN_ERASE and DONE. It runs the wake phase
 * of the two hex flash tasks on their real timer, then checks DataSec slicing and
 * TaskPackage.optionDataFill. NewSof seeds the shared CanNet.msmainSet table and a SoxFirmware
 * with two zones and a K4 block, which the SOF flow reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;
using EcuFormats;
using EcuFormats.Head;
using EcuFormats.Sox;
using gardaTo.CanTask;
using Xunit;
using static gardaTo.Tests.Frames;

namespace gardaTo.Tests
{
    /// <summary>
    /// The SOF flow, its zones and the hex flash tasks, and the package rules they rest on.
    /// </summary>
    public class FlashTests
    {
        /// <summary>
        /// Bytes 2 and 3 of 0x40 and 1 make the reply the SOF flow accepts at every step; the
        /// Theory below gives values that stop it.
        /// </summary>
        private static readonly CanMsgTypeDef Ok = F(1, 0, 0, 0x40, 1);

        private static Task_SOFFlash_Process NewSof(TaskPackage p, Requester req)
        {
            // The table holds four zeros and then 0x11 to 0x18, and the first expected frame
            // carries those eight bytes in reverse after a, 0x13, 0x02.
            CanNet.msmainSet.setRawData(new byte[] { 0, 0, 0, 0 }.Concat(Seq(0x11, 8)).ToList());
            // Zone1 is 12 bytes from 0xA0 and Zone2 is 8 bytes from 0xB0. Each zone's first five
            // bytes go out in a step-0 or step-3 frame with a trailing 0, and the rest go out in
            // 0x45 or 0x46 frames.
            SoxFirmware sox = new SoxFirmware { Zone1 = new FlashZone(Seq(0xA0, 12)), Zone2 = new FlashZone(Seq(0xB0, 8)) };
            // The K4 block sits at 0x10AB8000, and a later frame carries that address low byte
            // first as 0x00, 0x80, 0xAB, 0x10.
            sox.Parts["k4file"] = K4Block.ParseK4Block(Seq(0, 16), 16, 0x10AB8000, 0, 0);
            return new Task_SOFFlash_Process(p) { mssoxdata = sox, _Requester = req };
        }

        [Fact]
        public void SofFlashRunsFromBootKeyToProgramDone()
        {
            Requester req = new Requester();
            TaskPackage p = new TaskPackage();
            Task_SOFFlash_Process t = NewSof(p, req);
            byte a = NetSrv.cmd_assist;
            // Each entry holds the frames expected for one Ok reply, in order, and a null entry
            // means the reply itself is null.
            byte[][][] expected =
            {
                new[] { new byte[] { a, 0x13, 0x02, 0x18, 0x17, 0x16, 0x15, 0x14, 0x13, 0x12, 0x11 }, new byte[] { NetSrv.cmd_reqsofts, 1 } },
                new[] { new byte[] { a, 0x10, 0x02, 0x00, 0xFF } },
                new[] { new byte[] { a, 0, 0xA0, 0xA1, 0xA2, 0xA3, 0xA4, 0 } },
                new[] { new byte[] { a, 0x45, 0xA5, 0xA6, 0xA7, 0xA8, 0xA9 } },
                new[] { new byte[] { a, 0x45, 0xAA, 0xAB } },
                new[] { new byte[] { a, 0x44 } },
                new[] { new byte[] { a, 0x46, 0xB5, 0xB6, 0xB7 } },
                new[] { new byte[] { a, 0x46 } },
                null,
                new[] { new byte[] { a, 0x48 } },
                new[] { new byte[] { a, 3, 0xB0, 0xB1, 0xB2, 0xB3, 0xB4, 0 } },
                new[] { new byte[] { 0x03, 0x00, 0x05 } },
                new[] { new byte[] { a, 0, 0x00, 0x80, 0xAB, 0x10, 0 } },
                new[] { new byte[] { a, 0x01, 0x02, 0x02, 0x04 } },
                null,
                null,
            };

            foreach (byte[][] step in expected)
            {
                Assert.Empty(req.Completed);
                // With ?., a null reply compares equal to a null entry.
                Assert.Equal(step, t.MsgReceived(Ok)?.Select(m => m.FrameData).ToArray());
            }

            // Completion comes only after the last step, once, with the same package.
            Assert.Contains("Program Done!", req.Texts);
            Assert.Same(p, Assert.Single(req.Completed));
        }

        /// <summary>
        /// After okReplies accepted replies, the given bytes end the flow. For example, 0x40, 0x00
        /// on the first reply reports CanReportBootFaild.
        /// </summary>
        [Theory]
        [InlineData(1, 0x40, 0x00, EventCodes.CanReportBootFaild)]
        [InlineData(2, 0xFF, 0xFF, EventCodes.CanEraseFail)]
        [InlineData(2, 0x41, 0x01, EventCodes.CanSOFTFileNotMatch)]
        public void SofFlashStopsOnABadReply(int okReplies, byte b2, byte b3, string code)
        {
            Requester req = new Requester();
            Task_SOFFlash_Process t = NewSof(new TaskPackage(), req);
            for (int i = 0; i < okReplies; i++)
            {
                t.MsgReceived(Ok);
            }

            Assert.Null(t.MsgReceived(F(1, 0, 0, b2, b3)));
            Assert.Contains(req.Texts, s => s.StartsWith(code));
            // Twenty more Ok replies show that the stopped flow never resumes or completes.
            for (int i = 0; i < 20; i++)
            {
                Assert.Null(t.MsgReceived(Ok));
            }
            Assert.Empty(req.Completed);
        }

        [Fact]
        public void FlashZoneIsSentThenErasedThenDone()
        {
            Task_SOFFlash_Process t = NewSof(new TaskPackage(), new Requester());
            // The zones are replaced so that the base getNextFlashcmd can be called directly.
            t.mssoxdata.Zone1 = new FlashZone(Seq(1, 12));
            t.mssoxdata.Zone2 = new FlashZone(Seq(1, 5));
            byte a = NetSrv.cmd_assist;

            // Bytes 1 to 5 are FirstData, so the first call sends 6 to 10 and the zone stays
            // READY.
            Assert.Equal(new byte[] { a, 0x45, 6, 7, 8, 9, 10 }, t.getNextFlashcmd(0x45, 0).FrameData);
            Assert.Equal(FlashZone.FlashStatus.READY, t.mssoxdata.Zone1.Status);
            Assert.Equal(new byte[] { a, 0x45, 11, 12 }, t.getNextFlashcmd(0x45, 0).FrameData);
            Assert.Equal(FlashZone.FlashStatus.IN_ERASE, t.mssoxdata.Zone1.Status);
            Assert.Equal(new byte[] { a, 0x44 }, t.getNextFlashcmd(0x44, 0).FrameData);
            Assert.Equal(FlashZone.FlashStatus.DONE, t.mssoxdata.Zone1.Status);
            Assert.Equal(new byte[] { a, 0x48 }, t.getNextFlashcmd(0x48, 0).FrameData);

            // A zone that is all FirstData has nothing more to send.
            Assert.Equal(new byte[] { a, 0x46 }, t.getNextFlashcmd(0x46, 1).FrameData);
            // Zone2 has only its five FirstData bytes, so its first call sends none and sets
            // IN_ERASE.
            Assert.Equal(FlashZone.FlashStatus.IN_ERASE, t.mssoxdata.Zone2.Status);
        }

        private static List<CanMsgTypeDef> RunWakePhase(CmdTaskBase t, Action<Action<List<CanMsgTypeDef>>> setOut)
        {
            List<CanMsgTypeDef> sent = new List<CanMsgTypeDef>();
            // The timer thread adds frames while the test reads them, hence the lock.
            setOut(r => { lock (sent) sent.AddRange(r); });
            t.getTask().Start();
            // 0x7A7 stops at tick 1036: the start frame and 1035 wake frames.
            Assert.True(SpinWait.SpinUntil(() => { lock (sent) return sent.Count >= 1036; }, 30000));
            // The pause lets any stray frame arrive, so the exact count proves that waking
            // stopped.
            Thread.Sleep(100);
            lock (sent)
            {
                Assert.Equal(1036, sent.Count);
                Assert.Equal(0x625, sent[0].can_id);
                Assert.Equal(new byte[] { 0x19, 0, 0, 0 }, sent[0].FrameData);
                Assert.All(sent.Skip(1), m => Assert.Equal(new byte[] { 0x7F, 0, 0, 0 }, m.FrameData));
                Assert.All(sent.Skip(1), m => Assert.Equal(0x600, m.can_id));
            }
            return sent;
        }

        [Fact]
        public void FuncBoxHexFlashWakesThenSendsSectionsAndSwitchesToApp()
        {
            // 66 bytes in 33 sections give two bytes per section, so section 16 is 32, 33 and
            // section 32 is 64, 65.
            TaskPackage p = new TaskPackage { PackageId = 0x25, _TxDevCanId = 0x7A7, _DataSec = new DataSec(Seq(0, 66), 33) };
            Task_FuncBoxHexFlash t = new Task_FuncBoxHexFlash(p);
            RunWakePhase(t, t.setWriteOutAction);

            Assert.Equal(new byte[] { 0x7F, 0, 0, 0 }, Assert.Single(t.MsgReceived(F(0x7DD, 0x40))).FrameData);
            // A 0x74 reply with byte 2 set gets null, and one with all zeros gets the 0x2F frame.
            Assert.Null(t.MsgReceived(F(0x7DD, 0x74, 0, 1, 0, 0, 0, 0)));
            Assert.Equal(new byte[] { 0x2F, 0, 0, 0, 0xDE, 0xAD, 0xBE, 0xEF, 0x20, 0x11 }, Assert.Single(t.MsgReceived(F(0x7DD, 0x74, 0, 0, 0, 0, 0, 0))).FrameData);
            Assert.Equal(new byte[] { 0x23, 0, 0, 0, 0, 1 }, Assert.Single(t.MsgReceived(F(0x7DD, 0xB6, 0))).FrameData);
            // Section 1 gets an empty list, not null.
            Assert.Empty(t.MsgReceived(F(0x7DD, 0xB6, 1)));
            Assert.Equal(new byte[] { 0x23, 16, 0, 0, 32, 33 }, Assert.Single(t.MsgReceived(F(0x7DD, 0xB6, 16))).FrameData);
            Assert.Equal(new byte[] { 0x23, 32, 0, 0, 64, 65 }, Assert.Single(t.MsgReceived(F(0x7DD, 0xB6, 32))).FrameData);
            // After the sections, 0x7F and then 0x51 from 0x713 finish the flow, with the last
            // frame on 0x600.
            Assert.Equal(new byte[] { 0x47, 0, 0, 0, 0 }, Assert.Single(t.MsgReceived(F(0x713, 0x7F))).FrameData);
            CanMsgTypeDef app = Assert.Single(t.MsgReceived(F(0x713, 0x51)));
            Assert.Equal(0x600, app.can_id);
            Assert.Equal(new byte[] { 0x50, 0, 0, 0, 0xBA }, app.FrameData);
        }

        [Fact]
        public void GyroHexFlashWakesThenSendsASection()
        {
            TaskPackage p = new TaskPackage { PackageId = 0x25, _TxDevCanId = 0x7A7, _DataSec = new DataSec(Seq(0, 66), 33) };
            Task_GyroHexFlash t = new Task_GyroHexFlash(p);
            RunWakePhase(t, t.setWriteOutAction);

            // The gyro task shares the wake phase and the section answer.
            Assert.Equal(new byte[] { 0x23, 16, 0, 0, 32, 33 }, Assert.Single(t.MsgReceived(F(0x7DD, 0xB6, 16))).FrameData);
        }

        [Fact]
        public void DataSecSlicesEvenlyAndFinishesOnTheLast()
        {
            DataSec d = new DataSec(Seq(1, 10), 4);

            // Section 2 of 10 bytes in 4 is 7, 8, 9, and fetching it records index 2.
            Assert.Equal(new byte[] { 7, 8, 9 }, d.GetBySection(2));
            Assert.Equal(2, d._currentSecIndex);
            Assert.False(d.isFinish);
            // Indexes outside 0 to 3 return null, and fetching the last section sets isFinish.
            Assert.Null(d.GetBySection(4));
            Assert.Null(d.GetBySection(-1));
            Assert.Equal(new byte[] { 10 }, d.GetBySection(3));
            Assert.True(d.isFinish);
        }

        [Fact]
        public void OptionDataFillAddressesTheTargetWithIndexLowByteFirst()
        {
            TaskPackage p = new TaskPackage();

            CanMsgTypeDef m = p.optionDataFill(0x1234, 5, new byte[] { 9 }, true, 0x2F, 1, 0x25);

            Assert.Equal(0x625, m.can_id);
            // Index 0x1234 goes out low byte first as 0x34, 0x12, then sub-index 5 and the data.
            // The id is 0x600 plus 0x25, and null data leaves just the four-byte header.
            Assert.Equal(new byte[] { 0x2F, 0x34, 0x12, 5, 9 }, m.FrameData);
            Assert.Equal(new byte[] { 0x2F, 0x34, 0x12, 5 }, p.optionDataFill(0x1234, 5, null, true, 0x2F, 1, 0x25).FrameData);
        }
    }
}
