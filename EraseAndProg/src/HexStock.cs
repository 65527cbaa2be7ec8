/*
 * Holds byte lists keyed by integer offset, iterated in ascending offset order.
 */
using System.Collections.Generic;

namespace EraseAndProg
{
    public class HexStock
    {
        public int addr;
        public readonly SortedDictionary<int, List<byte>> data = new();
        public void AddNew(int offset)
        {
            data.Add(offset, new List<byte>());
        }
        public void Append(int offset, List<byte> list)
        {
            // Throws KeyNotFoundException unless AddNew already created this offset.
            data[offset].AddRange(list);
        }
    }
}
