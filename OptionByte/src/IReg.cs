/*
 * Converts a register model to and from its raw 32-bit value.
 */
namespace OptionByte
{
    public interface IReg
    {
        uint ToReg();
        void FromReg(uint reg);
    }

    public abstract class RegBase : IReg
    {
        protected uint addr;
        public abstract uint ToReg();
        public abstract void FromReg(uint reg);
    }
}
