/*
 * Provides shared test helpers. Requester records progress texts and completed packages for
 * assertions. Frames.F builds a frame from an id and bytes, and Seq makes a run of consecutive
 * bytes.
 */
using System.Collections.Generic;
using elviZoPorts.CANFormat;
using gardaTo;
using Xunit;

// The tasks share static tables and the adapter, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace gardaTo.Tests
{
    public class Requester : iTask_Requester_CallBack
    {
        public List<string> Texts = new List<string>();
        public List<TaskPackage> Completed = new List<TaskPackage>();

        public void On_Task_Completed(TaskPackage pck)
        {
            Completed.Add(pck);
        }

        public void On_Task_Progress_Changed(string msg, float value)
        {
            // Only the text is kept; the progress value is dropped.
            Texts.Add(msg);
        }
    }

    public static class Frames
    {
        public static CanMsgTypeDef F(int id, params byte[] data)
        {
            return new CanMsgTypeDef(id, data);
        }

        public static byte[] Seq(int start, int count)
        {
            byte[] b = new byte[count];
            for (int i = 0; i < count; i++)
            {
                // The byte cast wraps, so Seq(250, 10) gives 250 to 255 and then 0 to 3; Seq(0,
                // 1300) relies on this.
                b[i] = (byte)(start + i);
            }
            return b;
        }
    }
}
