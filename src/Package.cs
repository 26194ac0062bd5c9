using System;
using System.Collections.Generic;
using System.Linq;
using elviZoPorts.CANFormat;

namespace gardaTo
{
    /// <summary>
    /// What a task runs on: the unit's address, the command, its bytes and the data to send.
    /// </summary>
    public class TaskPackage
    {
        /// <summary>
        /// Its low 7 bits address the unit.
        /// </summary>
        public int PackageId;
        public int SDOCommand;
        public List<byte> _Package = new List<byte>();
        public DataSec _DataSec;
        public int OnNode;
        public object Info;
        public int _TxDevCanId;

        //--------------------

        /// <summary>
        /// The opening frame's bytes: the command, then the package.
        /// </summary>
        public byte[] Prepare_Command()
        {
            List<byte> r = new List<byte> { (byte)SDOCommand };
            r.AddRange(_Package);
            return r.ToArray();
        }

        /// <summary>
        /// The frame to unit target: the command, the index (low byte first), the subindex, then data.
        /// </summary>
        public CanMsgTypeDef optionDataFill(int index, int subindex, byte[] data, bool feedback, int cmd, int count, byte target)
        {
            List<byte> r = new List<byte> { (byte)cmd, (byte)(index & 0xFF), (byte)((index >> 8) & 0xFF), (byte)subindex };
            if (data != null)
            {
                r.AddRange(data);
            }
            return new CanMsgTypeDef(CanMsgTypeDef.RX_BOOT_NONLOADER(target), r.ToArray());
        }
    }

    //--------------------

    /// <summary>
    /// Data cut into _sectionTotal sections of equal size; the last may be shorter.
    /// </summary>
    public class DataSec
    {
        public List<byte> _data;
        public ushort _sectionTotal;
        public bool isFinish = false;
        public int _currentSecIndex = 0;

        public DataSec(byte[] data, ushort sectionTotal)
        {
            _data = new List<byte>(data);
            _sectionTotal = sectionTotal;
        }

        public ushort sectionTotal
        {
            get { return _sectionTotal; }
        }

        //--------------------

        /// <summary>
        /// The index-th section, or null for an index outside them; the last one sets isFinish.
        /// </summary>
        public List<byte> GetBySection(int index)
        {
            if ((index < 0) || (index >= _sectionTotal))
            {
                return null;
            }
            int size = (_data.Count + _sectionTotal - 1) / _sectionTotal;
            int start = Math.Min(index * size, _data.Count);
            setCurrentIndex(index);
            if (index == _sectionTotal - 1)
            {
                isFinish = true;
            }
            return _data.Skip(start).Take(size).ToList();
        }

        public void setCurrentIndex(int index)
        {
            _currentSecIndex = index;
        }
    }

    //--------------------

    /// <summary>
    /// A node's identifiers: it answers on can_id and listens on Rxcan_id.
    /// </summary>
    public class NodeDevice
    {
        public int can_id;
        public int Rxcan_id;

        public NodeDevice(int nodeid)
        {
            can_id = CanMsgTypeDef.TX_BOOT_NONLOADER(nodeid);
            Rxcan_id = CanMsgTypeDef.RX_BOOT_NONLOADER(nodeid);
        }
    }
}
