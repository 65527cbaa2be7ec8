/*
 * Declares an internal class with no fields, properties or methods.
 */
namespace EraseAndProg
{
    class HexParser
    {
    }
}
