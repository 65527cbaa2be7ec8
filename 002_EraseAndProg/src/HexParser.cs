namespace EraseAndProg
{
    class HexParser
    {
    }
}
