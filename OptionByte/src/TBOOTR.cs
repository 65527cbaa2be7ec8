/*
 * Models the BOOTR register, keeping only bit 16 as boot_lock. All other bits are dropped when
 * read and written as zero.
 */
namespace OptionByte
{
    public class TBOOTR : RegBase
    {
        public TBOOTR(uint addr) { this.addr = addr; }
        public byte boot_lock { get; set; }

        public void FromBytes(byte[] bytes)
        {
            // BitConverter uses host byte order.
            var val = BitConverter.ToUInt32(bytes, 0);
            FromReg(val);
        }

        public override void FromReg(uint reg)
        {
            boot_lock = (byte)((reg & (1U << 16)) >> 16);
        }
        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(ToReg());
        }
        public override uint ToReg()
        {
            uint val = 0;
            // Only the low bit of boot_lock is kept. For example, boot_lock = 3 gives 3 & 1 = 1,
            // which yields 0x00010000.
            val |= (uint)(boot_lock & 0x1) << 16;
            return val;
        }
    }
}
