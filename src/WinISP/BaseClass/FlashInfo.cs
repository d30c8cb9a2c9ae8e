/*
 * Describes one flash chip by a name, three identification bytes, a memory size and two byte
 * lists, with a property wrapping each field. The constructors store the three ID bytes as
 * manufacturer, memory type and density, in the order they receive them. The two shorter
 * constructors always create new empty lists, while the full constructor keeps the caller's list
 * references, so later changes to those lists show through this object.
 */
using System;
using System.Collections.Generic;

using WinISP;
using WinISP.BaseClass;
using MTK;

namespace WinISP.BaseClass
{
    public class FlashInfo
    {
        private String _name;
        private Byte _manufatureID;
        private Byte _memoryTypeID;
        private Byte _memoryDensityID;
        private Int32 _memorySize;

        private List<Byte> _RDSRList;
        private List<Byte> _WRSRList;

        public String Name
        {
            get { return _name; }
            set { _name = value; }
        }
        public Byte ManufatureID
        {
            get { return _manufatureID; }
            set { _manufatureID = value; }
        }
        public Byte MemoryTypeID
        {
            get { return _memoryTypeID; }
            set { _memoryTypeID = value; }
        }
        public Byte MemoryDensityID
        {
            get { return _memoryDensityID; }
            set { _memoryDensityID = value; }
        }
        public Int32 MemorySize
        {
            get { return _memorySize; }
            set { _memorySize = value; }
        }
        public List<Byte> RDSRList
        {
            get { return _RDSRList; }
            set { _RDSRList = value; }
        }
        public List<Byte> WRSRList
        {
            get { return _WRSRList; }
            set { _WRSRList = value; }
        }

        /// <summary>
        /// Gives an empty name, zero IDs and size, and new empty lists, so RDSRList and WRSRList
        /// can be appended to at once.
        /// </summary>
        public FlashInfo()
        {
            _name = "";
            _manufatureID = 0x00;
            _memoryTypeID = 0x00;
            _memoryDensityID = 0x00;
            _memorySize = 0x00;
            _RDSRList = new List<byte>();
            _WRSRList = new List<byte>();
        }

        public FlashInfo(String name, Byte ID0, Byte ID1, Byte ID2, Int32 size)
        {
            _name = name;
            _manufatureID = ID0;
            _memoryTypeID = ID1;
            _memoryDensityID = ID2;
            _memorySize = size;
            _RDSRList = new List<byte>();
            _WRSRList = new List<byte>();
        }

        /// <summary>
        /// The lists are stored as passed, so a null argument leaves the matching property null.
        /// </summary>
        public FlashInfo(String name, Byte ID0, Byte ID1, Byte ID2, Int32 size, List<Byte> rdsrLst, List<Byte> wrsrLst)
        {
            _name = name;
            _manufatureID = ID0;
            _memoryTypeID = ID1;
            _memoryDensityID = ID2;
            _memorySize = size;
            _RDSRList = rdsrLst;
            _WRSRList = wrsrLst;
        }
    }
}
