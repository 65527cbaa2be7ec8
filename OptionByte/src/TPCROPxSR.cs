/*
 * Models a PCROP start register that holds only a 17-bit start value in bits 0 to 16.
 */
namespace OptionByte
{
    public class TPCROPxSR : RegBase
    {
        public TPCROPxSR(uint addr) { this.addr = addr; }
        public uint pcropx_strt { get; set; }
        public void FromBytes(byte[] bytes)
        {
            var val = BitConverter.ToUInt32(bytes, 0);
            FromReg(val);
        }
        public override void FromReg(uint reg)
        {
            pcropx_strt = (reg & ((1U << 17)-1));
        }

        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(ToReg());
        }

        public override uint ToReg()
        {
            uint val = 0;
            // Values above 0x1FFFF are cut to 17 bits. For example, 0x21234 is written as 0x1234,
            // and bits 17 to 31 stay zero.
            val |= (pcropx_strt & ((1U << 17) - 1));
            return val;
        }
    }
}
