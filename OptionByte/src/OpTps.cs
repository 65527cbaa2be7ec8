/*
 * Holds decoded models of the ten option registers and converts them between two forms. One is an
 * 84-byte image laid out by register offset, starting at offset 0x20. The other is a dictionary of
 * raw values keyed by ADDR offset. The byte form serves the whole-block memory read and write. The
 * dictionary form serves the per-register command path. Loading from either form raises OPChanged
 * once every register has been updated.
 */
using System.Collections.Generic;

namespace OptionByte
{
    public class OpTps
    {
        public event Action OPChanged = null ;
        public TOPTR OPTR = new TOPTR(ADDR.OPTR);
        public TPCROPxSR PCROP1SR = new TPCROPxSR(ADDR.PCROP1SR);
        public TPCROPxER PCROP1ER = new TPCROPxER(ADDR.PCROP1ER);
        public TWRPxyR WRP1AR = new TWRPxyR(ADDR.WRP1AR);
        public TWRPxyR WRP1BR = new TWRPxyR(ADDR.WRP1BR);
        public TPCROPxSR PCROP2SR = new TPCROPxSR(ADDR.PCROP2SR);
        public TPCROPxER PCROP2ER = new TPCROPxER(ADDR.PCROP2ER);
        public TWRPxyR WRP2AR = new TWRPxyR(ADDR.WRP2AR);
        public TWRPxyR WRP2BR = new TWRPxyR(ADDR.WRP2BR);
        public TBOOTR BOOTR = new TBOOTR(ADDR.BOOTR);

        /// <summary>
        /// Expects at least 84 bytes in the layout ToBytes produces. Each slice starts at the
        /// register offset minus 0x20: PCROP2SR at 0x44 comes from bytes 36..40, and BOOTR at 0x70
        /// from bytes 80..84. Filler bytes are skipped. A shorter array throws before OPChanged is
        /// raised.
        /// </summary>
        public void FromBytes(byte[] bytes)
        {
            OPTR.FromBytes(bytes[0..4].ToArray());
            PCROP1SR.FromBytes(bytes[4..8].ToArray());
            PCROP1ER.FromBytes(bytes[8..12].ToArray());
            WRP1AR.FromBytes(bytes[12..16].ToArray());
            WRP1BR.FromBytes(bytes[16..20].ToArray());
            PCROP2SR.FromBytes(bytes[36..40].ToArray());
            PCROP2ER.FromBytes(bytes[40..44].ToArray());
            WRP2AR.FromBytes(bytes[44..48].ToArray());
            WRP2BR.FromBytes(bytes[48..52].ToArray());
            BOOTR.FromBytes(bytes[80..84].ToArray());
            OPChanged?.Invoke();
        }
        public byte[] ToBytes()
        {
            // The capacity of 84 bytes is 21 words: ten registers plus eleven filler words.
            List<byte> lst = new List<byte>(84);
            lst.AddRange(OPTR.ToBytes());
            lst.AddRange(PCROP1SR.ToBytes());
            lst.AddRange(PCROP1ER.ToBytes());
            lst.AddRange(WRP1AR.ToBytes());
            lst.AddRange(WRP1BR.ToBytes());
            // Four 0xAB filler words cover offsets 0x34 to 0x43, so PCROP2SR starts at byte 36 as
            // FromBytes expects.
            for(int i=0;i < 4;i++){ lst.AddRange(new byte[] { 0xAB, 0xAB, 0xAB, 0xAB }); }
            lst.AddRange(PCROP2SR.ToBytes());
            lst.AddRange(PCROP2ER.ToBytes());
            lst.AddRange(WRP2AR.ToBytes());
            lst.AddRange(WRP2BR.ToBytes());
            // Seven filler words cover offsets 0x54 to 0x6F, so BOOTR starts at byte 80 and the
            // image ends at 84 bytes.
            for (int i = 0; i < 7; i++) { lst.AddRange(new byte[] { 0xAB, 0xAB, 0xAB, 0xAB }); }
            lst.AddRange(BOOTR.ToBytes());
            return lst.ToArray();
        }

        /// <summary>
        /// Every ADDR offset must be a key in the dictionary. If one is missing, the indexer throws
        /// part way through. Registers before it stay updated and OPChanged is not raised.
        /// </summary>
        internal void FromRegs(Dictionary<uint, uint> dic_regs)
        {
            OPTR.FromReg(dic_regs[ADDR.OPTR]);
            PCROP1SR.FromReg(dic_regs[ADDR.PCROP1SR]);
            PCROP1ER.FromReg(dic_regs[ADDR.PCROP1ER]);
            WRP1AR.FromReg(dic_regs[ADDR.WRP1AR]);
            WRP1BR.FromReg(dic_regs[ADDR.WRP1BR]);
            PCROP2SR.FromReg(dic_regs[ADDR.PCROP2SR]);
            PCROP2ER.FromReg(dic_regs[ADDR.PCROP2ER]);
            WRP2AR.FromReg(dic_regs[ADDR.WRP2AR]);
            WRP2BR.FromReg(dic_regs[ADDR.WRP2BR]);
            BOOTR.FromReg(dic_regs[ADDR.BOOTR]);
            OPChanged?.Invoke();
        }

        /// <summary>
        /// Sets one entry per register and leaves any other keys in the dictionary untouched.
        /// </summary>
        internal void ToRegs(ref Dictionary<uint, uint> dic_regs)
        {
            dic_regs[ADDR.OPTR] = OPTR.ToReg();
            dic_regs[ADDR.PCROP1SR] = PCROP1SR.ToReg();
            dic_regs[ADDR.PCROP1ER] = PCROP1ER.ToReg();
            dic_regs[ADDR.WRP1AR] = WRP1AR.ToReg();
            dic_regs[ADDR.WRP1BR] = WRP1BR.ToReg();
            dic_regs[ADDR.PCROP2SR] = PCROP2SR.ToReg();
            dic_regs[ADDR.PCROP2ER] = PCROP2ER.ToReg();
            dic_regs[ADDR.WRP2AR] = WRP2AR.ToReg();
            dic_regs[ADDR.WRP2BR] = WRP2BR.ToReg();
            dic_regs[ADDR.BOOTR] = BOOTR.ToReg();
        }
    }
}
