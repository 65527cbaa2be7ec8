/*
 * Defines a callback taking an int phase that defaults to -1 when omitted.
 */
namespace Utils
{
    public delegate void PhaseUpdaterHandler(int phase = -1);
}
