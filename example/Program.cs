/*
 * Sets up the CAN adapter and a console trace listener, then drives a Task_DeviceBonding exchange
 * by hand. It writes the opening RxSDO frame, feeds a made-up list of unit frames to MsgReceived
 * and writes every reply frame. It then runs Task_Heartbeat for about four seconds and cancels it.
 * The adapter must be set first, because the tasks write through the static CanProtocol.Writing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using elviZoPorts.CAN;
using elviZoPorts.CANFormat;
using gardaTo;
using gardaTo.CanTask;
using gardaTo.Msg;
using gardaTo.Stubs;

namespace gardaTo.Example
{
    /// <summary>
    /// A caller's part: bonding a unit over the stand-in adapter, then a few heartbeats.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            // This must come before any write, since Program and the tasks all write through this
            // static field.
            CanProtocol.Writing = new CanAdapterStandIn();
            Trace.Listeners.Add(new ConsoleTraceListener());

            // DataSec splits these 10 bytes into 4 sections of 3, so section 3 holds only 0x19.
            TaskPackage package = new TaskPackage
            {
                PackageId = 0x25,
                SDOCommand = 0x34,
                _Package = new List<byte> { 0x01, 0x02 },
                _DataSec = new DataSec(new byte[] { 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19 }, 4)
            };
            Task_DeviceBonding bonding = new Task_DeviceBonding(package);

            Console.WriteLine("Bonding: opening frame");
            CanProtocol.Writing.canWriteData(new RxSDO(0x25, package));

            // 0x74 from 0x713 makes bonding send the package, and each 0xA0, i frame then asks for
            // section i, from 0 to the last.
            List<CanMsgTypeDef> fromUnit = new List<CanMsgTypeDef> { new CanMsgTypeDef(0x713, new byte[] { 0x74 }) };
            for (byte i = 0; i < package._DataSec.sectionTotal; i++)
            {
                fromUnit.Add(new CanMsgTypeDef(0x713, new byte[] { 0xA0, i }));
            }
            foreach (CanMsgTypeDef frame in fromUnit)
            {
                Console.WriteLine("Unit: {0:X} [{1}]", frame.can_id, BitConverter.ToString(frame.data));
                List<CanMsgTypeDef> reply = bonding.MsgReceived(frame);
                // MsgReceived returns null for a frame it does not answer, so there may be nothing
                // to write.
                if (reply != null)
                {
                    reply.ForEach(CanProtocol.Writing.canWriteData);
                }
            }

            Console.WriteLine("Heartbeat for 4 seconds");
            Task_Heartbeat heartbeat = new Task_Heartbeat(0x70B);
            // The returned task is started explicitly with Start.
            Task beating = heartbeat.getTask();
            beating.Start();
            Thread.Sleep(4000);
            // Cancelling ends the beat loop, and Wait blocks until the task has finished, so no
            // beat follows "Done".
            heartbeat._CancelToken.Cancel();
            beating.Wait();
            Console.WriteLine("Done");
        }
    }
}
