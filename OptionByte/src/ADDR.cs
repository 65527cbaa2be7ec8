/*
 * Register offsets that serve as dictionary keys and per-register command addresses for the option
 * registers.
 */
namespace OptionByte
{
    public static class ADDR
    {
        public const uint OPTR = 0x20;
        public const uint PCROP1SR = 0x24;
        public const uint PCROP1ER = 0x28;
        public const uint WRP1AR = 0x2C;
        public const uint WRP1BR = 0x30;
        public const uint PCROP2SR = 0x44;
        public const uint PCROP2ER = 0x48;
        public const uint WRP2AR = 0x4C;
        public const uint WRP2BR = 0x50;
        public const uint BOOTR = 0x70;

        /// <summary>
        /// The offsets jump from 0x30 to 0x44 and from 0x50 to 0x70. OpTps.ToBytes fills these gaps
        /// with 0xAB words.
        /// </summary>
        public readonly static uint[] All = new uint[] {OPTR,PCROP1SR,PCROP1ER,WRP1AR,WRP1BR,PCROP2SR,PCROP2ER,WRP2AR,WRP2BR,BOOTR};

    }
}
