namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// net48's mscorlib lacks GetSubArray, which the compiler calls for array slices such as
    /// bytes[0..4] in OpTps.FromBytes.
    /// </summary>
    internal static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
