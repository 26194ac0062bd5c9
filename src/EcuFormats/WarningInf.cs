/*
 * Holds static helpers. WarningInf sends event codes and notes to Trace, EventCodes holds the
 * texts that the flash flow reports, and ProgramPara formats a setting as "name = value".
 * BrainServer.BServerCollection holds the one APInf that the WiFi and ID-write tasks read and
 * fill.
 */
using System.Diagnostics;
using elviZoPorts.Net;

namespace EcuFormats
{
    /// <summary>
    /// Writes the program's events and notes to System.Diagnostics.Trace.
    /// </summary>
    public static class WarningInf
    {
        public static void NotifyEvent(string code)
        {
            // Both methods write one Trace line, which is seen only where a listener is attached,
            // such as the console listener in Program.
            Trace.WriteLine(code);
        }

        public static void NotifyText(string text)
        {
            Trace.WriteLine(text);
        }
    }

    //--------------------

    /// <summary>
    /// The texts of the flashing events.
    /// </summary>
    public static class EventCodes
    {
        public const string CanReportBootFaild = "Unit is not in boot";
        public const string CanEraseED = "Erase sent";
        public const string CanEraseFail = "Erase failed";
        public const string CanSOFTFileNotMatch = "Software file does not match the unit";
        public const string CanEraseOK = "Erase done";
        public const string CanWriteFL1048 = "Writing zone 2";
        public const string CanWriteK4SOFT = "Writing K4 block";
        public const string CanResetECU = "Resetting the ECU";

        /// <summary>
        /// For example, ProgramPara("a", "1") gives "a = 1".
        /// </summary>
        public static string ProgramPara(string name, string value)
        {
            return name + " = " + value;
        }
    }

    //--------------------

    public static class BrainServer
    {
        public static class BServerCollection
        {
            /// <summary>
            /// The program's one access-point setting.
            /// </summary>
            public static APInf msAppinf = new APInf();
        }
    }
}
