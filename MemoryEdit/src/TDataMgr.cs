/*
 * Keeps a flat list of memory bytes, one record per address, holding the value read and an
 * optional new value.
 */
using System.Collections.Generic;

namespace MemoryEdit
{
    internal class TMemdata
    {
        public uint Addr { get; set; }
        public byte OldValue { get; set; }
        public byte? NewValue { get; set; }
    }
    internal class TDataMgr
    {
        private List<TMemdata> memdata = new List<TMemdata>();

        public List<TMemdata> Memdata { get => memdata;  }

        public TDataMgr()
        {
        }
        /// <summary>
        /// Appends rather than replaces. The bytes get consecutive addresses from addr, so two
        /// bytes read at 0x10 become 0x10 and 0x11.
        /// </summary>
        internal void UpdateFrom(uint addr, List<byte> bytesRead)
        {
            foreach (var v in bytesRead)
            {
                memdata.Add(new TMemdata() { Addr = addr++, OldValue = v });
            }
        }
    }
}
