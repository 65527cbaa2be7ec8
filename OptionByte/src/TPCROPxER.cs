/*
 * Models a PCROP end register: pcrop_rdp in bit 31 and a 17-bit end value in bits 0 to 16. Bits 17
 * to 30 are dropped when read and written as zero.
 */
namespace OptionByte
{
    public class TPCROPxER : RegBase
    {
        public TPCROPxER(uint addr) { this.addr = addr; }
        public byte pcrop_rdp { get; set; }
        public uint pcropx_end { get; set; }

        public void FromBytes(byte[] bytes)
        {
            var val = BitConverter.ToUInt32(bytes, 0);
            FromReg(val);
        }

        public override void FromReg(uint reg)
        {
            pcrop_rdp = (byte)((reg & (1U << 31)) >> 31);
            // (1U << 17) - 1 is 0x1FFFF. For example, 0x80020005 decodes to pcrop_rdp 1 and end
            // 0x5.
            pcropx_end = (reg & ((1U << 17) - 1));
        }

        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(ToReg());
        }

        public override uint ToReg()
        {
            uint val = 0;
            val |= (uint)(pcrop_rdp & 0x1) << 31;
            // An end value above 0x1FFFF loses its high bits rather than touching pcrop_rdp.
            val |= (pcropx_end & ((1U << 17) - 1));
            return val;
        }
    }
}
