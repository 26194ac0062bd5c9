using System.Linq;

namespace EcuFormats.Head
{
    /// <summary>
    /// A block of flash: its bytes and the header that names its address.
    /// </summary>
    public class K4Block
    {
        public byte[] Header;
        public byte[] Data;

        /// <summary>
        /// The block of size bytes at flash address; its Header is the address, least significant
        /// byte first. The last two arguments are not used here.
        /// </summary>
        public static K4Block ParseK4Block(byte[] data, int size, int address, int reserved0, int reserved1)
        {
            return new K4Block
            {
                Header = new byte[] { (byte)address, (byte)(address >> 8), (byte)(address >> 16), (byte)(address >> 24) },
                Data = data.Take(size).ToArray()
            };
        }
    }

    //--------------------

    /// <summary>
    /// The connected unit.
    /// </summary>
    public class DevInf
    {
        public string msEcuCode = "";
    }
}
