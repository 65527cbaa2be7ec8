/*
 * Holds one process-wide ChipInfo in static state; reading it creates a default instance whenever
 * none is set, including after null is assigned.
 */
using Utils.Models;

namespace Utils.Context
{
    public static class CurrentContext
    {
        private static ChipInfo _chipInfo { get; set; }

        public static ChipInfo ChipInfo
        {
            get
            {
                _chipInfo ??= new ChipInfo();

                return _chipInfo;
            }
            set => _chipInfo = value;
        }
    }

}
