using System;
using System.Collections.Generic;
using System.Text;

namespace elviZoPorts.Net
{
    /// <summary>
    /// The unit's access-point setting and its function-id bytes.
    /// </summary>
    public class APInf
    {
        public int data_ssidSize = 32;
        public int data_passSize = 64;

        public byte[] data_ssid = new byte[32];
        public byte[] data_password = new byte[64];

        /// <summary>
        /// The new password, zero-filled to 64 bytes.
        /// </summary>
        public byte[] pass = new byte[64];

        public string encryption = "";

        /// <summary>
        /// The 64 function-id bytes written after the hardware bytes; the program sets them.
        /// </summary>
        public byte[] data_func = new byte[64];

        //--------------------

        public List<byte> msdata_ssid
        {
            get { return new List<byte>(data_ssid); }
        }

        public List<byte> msdata_password
        {
            get { return new List<byte>(data_password); }
        }

        public string ssid
        {
            get
            {
                int end = Array.IndexOf(data_ssid, (byte)0);
                return Encoding.ASCII.GetString(data_ssid, 0, end < 0 ? data_ssid.Length : end);
            }
        }

        public byte[] GetFunc()
        {
            return data_func;
        }
    }
}
