/*
 * Models a write-protection area register: an 8-bit start in bits 0 to 7 and an 8-bit end in bits
 * 16 to 23. All other bits are dropped when read and written as zero.
 */
namespace OptionByte
{
    public class TWRPxyR : RegBase
    {
        public TWRPxyR(uint addr) { this.addr = addr; }
        public byte wrpxy_end { get; set; }
        public byte wrpxy_strt { get; set; }

        public void FromBytes(byte[] bytes)
        {
            var val = BitConverter.ToUInt32(bytes, 0);
            FromReg(val);
        }

        public override void FromReg(uint reg)
        {
            // 0xff << 16 selects bits 16 to 23. For example, 0x00100002 gives end 0x10 and start
            // 0x02.
            wrpxy_end = (byte)((reg &(0xff << 16))>> 16);
            wrpxy_strt = (byte)(reg & 0xff);
        }
        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(ToReg());
        }
        public override uint ToReg()
        {
            uint val = 0;

            // Packing end 0x10 and start 0x02 gives 0x00100002, the reverse of FromReg.
            val |= (uint)(wrpxy_end & 0xff) << 16;
            val |= (uint)(wrpxy_strt & 0xff);

            return val;
        }
    }
}
