/*
 * Checks the tasks that fill or write shared tables and settings. It covers table readback into
 * CanNet, I/O-config readback and write, and the WiFi read and write through the shared APInf. It
 * also covers the hardware and function ID write through the adapter and the heartbeat loop. The
 * unit's frames carry the command in byte 1. State lives in static tables and the static adapter,
 * so each test sets what it reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;
using elviZoPorts.Net;
using EcuFormats;
using gardaTo.CanTask;
using gardaTo.Stubs;
using Xunit;
using static gardaTo.Tests.Frames;

namespace gardaTo.Tests
{
    /// <summary>
    /// The table, I/O-config and WiFi tasks, the identifier write and the heartbeat.
    /// </summary>
    public class TableTests
    {
        private static List<CanMsgTypeDef> FeedTable(Task_ReadbackAllTable t, byte table, byte[] raw)
        {
            // The opening frame names the table and carries 5 bytes, then 20 frames of 6 bytes
            // bring the total to 125; the reply to the last frame is returned.
            t.MsgReceived(F(1, 0, NetSrv.cmd_rdtablework, table, raw[0], raw[1], raw[2], raw[3], raw[4]));
            List<CanMsgTypeDef> r = null;
            for (int k = 0; k < 20; k++)
            {
                r = t.MsgReceived(F(1, new byte[] { 0, NetSrv.cmd_rdtablework }.Concat(raw.Skip(5 + 6 * k).Take(6)).ToArray()));
            }
            return r;
        }

        [Fact]
        public void ReadbackStoresTheMainAndAnalogTables()
        {
            byte[] main = Seq(0, 125);
            // Table 0x40 stores all 125 bytes in msmainSet and ends with an empty reply.
            Assert.Empty(FeedTable(new Task_ReadbackAllTable(new TaskPackage()), 0x40, main));
            Assert.Equal(main, CanNet.msmainSet.RawData.ToArray());

            byte[] ana = Seq(50, 125);
            FeedTable(new Task_ReadbackAllTable(new TaskPackage()), 0xC0, ana);
            // Table 0xC0 gives 31 words from the first 124 bytes, so word 30 is built from bytes
            // 120 to 123.
            Assert.Equal(31, CanNet.msioana0.Count);
            Assert.Equal(BitConverter.ToUInt32(ana, 120), CanNet.msioana0[30]);
        }

        private static List<CanMsgTypeDef> FeedBlock(Task_ReadbackIOConfig t, byte block, byte[] raw)
        {
            List<CanMsgTypeDef> r = null;
            for (int k = 0; k < 13; k++)
            {
                // 13 frames of 5 bytes carry 65 bytes, each headed by cmd_reqioconfig and the
                // block.
                r = t.MsgReceived(F(1, new byte[] { 0, NetSrv.cmd_reqioconfig, block }.Concat(raw.Skip(5 * k).Take(5)).ToArray()));
            }
            return r;
        }

        [Fact]
        public void ReadbackIOConfigStoresBothInputBlocksThenEnds()
        {
            Task_ReadbackIOConfig t = new Task_ReadbackIOConfig(new TaskPackage());

            // Block 0x3C keeps only 64 of the 65 bytes, and the reply asks for block 0x61.
            CanMsgTypeDef ask = Assert.Single(FeedBlock(t, 0x3C, Seq(0, 65)));
            Assert.Equal(Seq(0, 64), CanNet.msio_iSet.RawData.ToArray());
            Assert.Equal(new byte[] { NetSrv.cmd_reqioconfig, 0x61 }, ask.FrameData);

            // Block 0x61 overwrites the same table with its 64 bytes, and after it the task
            // answers nothing.
            Assert.Empty(FeedBlock(t, 0x61, Seq(100, 65)));
            Assert.Equal(Seq(100, 64), CanNet.msio_iSet.RawData.ToArray());
            Assert.Null(t.MsgReceived(F(1, 0, NetSrv.cmd_reqioconfig, 0x3C, 1, 2, 3, 4, 5)));
        }

        [Fact]
        public void WriteIOConfigAnswersAnEchoWithTheBlocksBytes()
        {
            CanNet.msio_iSet.setRawData(Seq(1, 64).ToList());
            Task_Write_IOConfig t = new Task_Write_IOConfig(new TaskPackage());

            // An echo of cmd_wrioconfig for block 0x3C returns the 11 frames of processWriteIO;
            // other commands return null.
            List<CanMsgTypeDef> r = t.MsgReceived(F(1, 0, NetSrv.cmd_wrioconfig, 0x3C));

            Assert.Equal(11, r.Count);
            Assert.All(r, c => Assert.Equal(new byte[] { NetSrv.cmd_wrioconfig, 0x3C }, c.FrameData.Take(2)));
            Assert.Equal(Seq(1, 64), r.SelectMany(c => c.FrameData.Skip(2)).ToArray());
            Assert.Null(t.MsgReceived(F(1, 0, NetSrv.cmd_rdtablework, 0x3C)));
        }

        [Fact]
        public void WiFiSettingWritesBackTheSsidReadWithANewPassword()
        {
            APInf ap = new APInf();
            BrainServer.BServerCollection.msAppinf = ap;
            byte c = NetSrv.cmd_rdwifisetting;
            Task_WiFiSetting t = new Task_WiFiSetting(new TaskPackage());

            // A 0xFF ends the SSID part, so "MyNet" and "Home" join into the SSID, and "secret"
            // runs up to the next 0xFF. The first frame returns null.
            Assert.Null(t.MsgReceived(F(1, 0, c, 0, (byte)'M', (byte)'y', (byte)'N', (byte)'e', (byte)'t')));
            t.MsgReceived(F(1, 0, c, 0, (byte)'H', (byte)'o', (byte)'m', (byte)'e', 0xFF));
            t.MsgReceived(F(1, 0, c, 0, (byte)'s', (byte)'e', (byte)'c', (byte)'r', (byte)'e'));
            t.MsgReceived(F(1, 0, c, 0, (byte)'t', 0xFF, 0, 0, 0));
            Assert.Equal("MyNetHome", ap.ssid);
            Assert.Equal("secret", Encoding.ASCII.GetString(ap.data_password).TrimEnd('\0'));

            // A frame of zeros triggers the write, which puts one new alphanumeric password into
            // both pass and data_password.
            List<CanMsgTypeDef> r = t.MsgReceived(F(1, 0, c, 0, 0, 0, 0, 0, 0));

            string pass = Encoding.ASCII.GetString(ap.pass).TrimEnd('\0');
            Assert.Matches("^[A-Za-z0-9]+$", pass);
            Assert.Equal(ap.pass, ap.data_password);
            // The reply is 0x12 and then the 32 SSID bytes over six frames, 0x13 at index 8 and
            // then 64 password bytes over eleven frames, and 0x21 last.
            Assert.Equal(new byte[] { NetSrv.cmd_wrwifisetting, 0x12 }, r[0].FrameData);
            Assert.Equal(ap.data_ssid, r.Skip(1).Take(6).SelectMany(f => f.FrameData).Take(32));
            Assert.Equal(new byte[] { NetSrv.cmd_wrwifisetting, 0x13 }, r[8].FrameData);
            Assert.Equal(ap.pass, r.Skip(9).Take(11).SelectMany(f => f.FrameData).Take(64));
            Assert.Equal(new byte[] { NetSrv.cmd_wrwifisetting, 0x21 }, r.Last().FrameData);
        }

        [Fact]
        public void HwAndFuncIdWriteSendsHardwareThenFunctionBytesOnBuild()
        {
            CanAdapterStandIn bus = new CanAdapterStandIn();
            CanProtocol.Writing = bus;
            // Runs of 0x0F, 0x0F and seven bytes are copied; 0x01, 0x20 writes 7 and 0x01, 0xFF writes 0xFF.
            byte[] hw = new byte[] { 0x0F, 0x0F }.Concat(Seq(0x11, 7)).Concat(new byte[] { 0x0F, 0x0F }).Concat(Seq(0x21, 7))
                .Concat(new byte[] { 0x01, 0x20, 0x01, 0x20, 0x01, 0xFF }).ToArray();
            byte[] func = Enumerable.Range(0, 7).SelectMany(k => new byte[] { 0x0F, 0x0F }.Concat(Seq(0x40 + 8 * k, 7))).Append((byte)0).ToArray();
            BrainServer.BServerCollection.msAppinf = new APInf { data_func = func };

            // The constructor writes at once through CanProtocol.Writing, so the adapter must be
            // set before construction.
            new Task_WriteHwAndFuncID(new TaskPackage { Info = hw });

            IEnumerable<byte> expected = new byte[] { 0x0F }.Concat(Seq(0x11, 7)).Concat(new byte[] { 0x0F }).Concat(Seq(0x21, 7))
                .Concat(new byte[] { 7, 7, 0xFF })
                .Concat(Enumerable.Range(0, 7).SelectMany(k => new byte[] { 0x0F }.Concat(Seq(0x40 + 8 * k, 7))));
            Assert.All(bus.Written, m => Assert.Equal(NetSrv.cmd_wrhw, m.FrameData[0]));
            // Every frame starts with cmd_wrhw, and zero padding is dropped before the bytes are
            // compared.
            Assert.Equal(expected, bus.Written.SelectMany(m => m.FrameData.Skip(1)).Where(b => b != 0));

            // A copy run after any marker takes seven bytes, 0x10 left open at a boundary goes out as
            // it is, and zeros are skipped.
            bus = new CanAdapterStandIn();
            CanProtocol.Writing = bus;
            hw = new byte[] { 0x01, 0x20, 0x01, 0x20, 0x01, 0x0F }.Concat(Seq(0x21, 6)).Concat(new byte[] { 0x10, 0x01, 0x0F })
                .Concat(Seq(0x31, 7)).Concat(new byte[] { 0x01, 0xFF }).ToArray();
            BrainServer.BServerCollection.msAppinf = new APInf();

            new Task_WriteHwAndFuncID(new TaskPackage { Info = hw });

            // Each frame is cmd_wrhw and then up to seven bytes.
            Assert.Equal(new[] { "0C-00-00-00-00-00-00", "0C-07-00-00-00-00", "0C-07-00-00", "0C-0F-21-22-23-24-25-26", "0C-10",
                "0C-0F-31-32-33-34-35-36", "0C-37-00-00-00-00-00", "0C-FF" }, bus.Written.Select(m => BitConverter.ToString(m.FrameData)));
        }

        [Fact]
        public async Task HeartbeatWritesUntilCancelledAndNotAfter()
        {
            CanAdapterStandIn bus = new CanAdapterStandIn();
            CanProtocol.Writing = bus;
            Task_Heartbeat t = new Task_Heartbeat(0x70B);
            Task run = t.getTask();
            run.Start();

            // This waits up to 5 s for the first beat.
            Assert.True(SpinWait.SpinUntil(() => bus.Written.Count > 0, 5000));
            // The cancel comes while the task waits for the next beat.
            await Task.Delay(300);
            // The count is taken before cancelling, and it must stay the same after the task ends.
            int sent = bus.Written.Count;
            t._CancelToken.Cancel();

            // The timeout makes a loop that never ends fail the test rather than hang it.
            await run.WaitAsync(TimeSpan.FromSeconds(5));
            Assert.Equal(sent, bus.Written.Count);
            Assert.Equal(0x70B, bus.Written[0].can_id);
            Assert.Equal(new byte[] { 5 }, bus.Written[0].FrameData);
        }
    }
}
