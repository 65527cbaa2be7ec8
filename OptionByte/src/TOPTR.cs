/*
 * Models the OPTR register as one byte property per field, packing them into a 32-bit value and
 * unpacking them from one.
 */
namespace OptionByte
{
    public class TOPTR : RegBase
    {
        public TOPTR(uint addr)
        {
            this.addr = addr;
        }

        public byte ihs_gate_dis { get; set; } 
        public byte nrst_mode { get; set; }
        public byte nboot0 { get; set; }
        public byte nsw_boot0 { get; set; }
        public byte nboot1 { get; set; }
        public byte dbank { get; set; }
        public byte swap_bank { get; set; }
        public byte wwdg_sw { get; set; }
        public byte iwdg_stdby { get; set; }
        public byte iwdg_stop { get; set; }
        public byte iwdg_sw { get; set; }
        public byte nrst_lvl { get; set; }
        public byte nrst_shdw { get; set; }
        public byte nrst_stdby { get; set; }
        public byte nrst_stop { get; set; }
        public byte rdp { get; set; }

        /// <summary>
        /// Each field is masked to its width before shifting, so oversized values lose their high
        /// bits instead of spilling into neighbouring fields. For example, nrst_mode = 5 becomes 5
        /// &amp; 3 = 1, giving 0x10000000. Bits 30, 25, 24, 21 and 8 to 11 are always zero.
        /// </summary>
        public override uint ToReg()
        {
            uint val = 0;

            val |= (uint)(ihs_gate_dis & 0x1) << 31;
            val |= (uint)(nrst_mode & 0x3) << 28;
            val |= (uint)(nboot0 & 0x1) << 27;
            val |= (uint)(nsw_boot0 & 0x1) << 26;
            val |= (uint)(nboot1 & 0x1) << 23;
            val |= (uint)(dbank & 0x1) << 22;
            val |= (uint)(swap_bank & 0x1) << 20;
            val |= (uint)(wwdg_sw & 0x1) << 19;
            val |= (uint)(iwdg_stdby & 0x1) << 18;
            val |= (uint)(iwdg_stop & 0x1) << 17;
            val |= (uint)(iwdg_sw & 0x1) << 16;
            val |= (uint)(nrst_lvl & 0x1) << 15;
            val |= (uint)(nrst_shdw & 0x1) << 14;
            val |= (uint)(nrst_stdby & 0x1) << 13;
            val |= (uint)(nrst_stop & 0x1) << 12;
            // rdp takes the whole low byte.
            val |= (uint)(rdp & 0xff) << 0;

            return val;
        }
        public byte[] ToBytes()
        {
            return BitConverter.GetBytes(ToReg());
        }

        public void FromBytes(byte[] bytes)
        {
            // BitConverter uses host byte order. On a little-endian host, rdp comes from bytes[0].
            var val = BitConverter.ToUInt32(bytes,0);
            FromReg(val);
        }

        /// <summary>
        /// Only the defined fields are kept. Round-tripping 0xFFFFFFFF through FromReg and ToReg
        /// gives 0xBCDFF0FF, because the unused bits are cleared.
        /// </summary>
        public override void FromReg(uint reg)
        {
            ihs_gate_dis = (byte)((reg & (1U << 31)) >> 31);
            // 0x3 << 28 is 0x30000000, which yields a value from 0 to 3.
            nrst_mode = (byte)((reg & (0x3 << 28)) >> 28);
            nboot0 = (byte)((reg &(1U << 27)) >> 27);
            nsw_boot0 = (byte)((reg &(1U << 26)) >> 26);
            nboot1 = (byte)((reg &(1U << 23)) >> 23);
            dbank = (byte)((reg &(1U << 22)) >> 22);

            swap_bank = (byte)((reg &(1U << 20)) >> 20);
            wwdg_sw = (byte)((reg &(1U << 19)) >> 19);
            iwdg_stdby = (byte)((reg &(1U << 18)) >> 18);
            iwdg_stop = (byte)((reg &(1U << 17)) >> 17);
            iwdg_sw = (byte)((reg &(1U << 16)) >> 16);
            nrst_lvl = (byte)((reg &(1U << 15)) >> 15);

            nrst_shdw = (byte)((reg &(1U << 14)) >> 14);
            nrst_stdby = (byte)((reg &(1U << 13)) >> 13);
            nrst_stop = (byte)((reg &(1U << 12)) >> 12);
            rdp = (byte)((reg & (0xff << 0)) >> 0);
        }

    }
}
