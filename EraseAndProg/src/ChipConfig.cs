/*
 * Holds one row of the embedded device table. The DataAnnotations Display names are the
 * spreadsheet headers that ChipConfigHelper matches when it fills these properties.
 */
using System.ComponentModel.DataAnnotations;

namespace EraseAndProg
{
    public class ChipConfig
    {
        [Display(Name = "Die Index")]
        public string DieIndex { get; set; }
        public string Publish { get; set; }
        [Display(Name = "Part Number")]
        public string PartNumber { get; set; }
        [Display(Name = "Device Id")]
        public string DeviceId { get; set; }
        public string Package { get; set; }

        [Display(Name = "FlashSize(KB)")]
        public double Flashsize { get; set; }

        /// <summary>
        /// Created up front so the loader can assign bank fields straight from columns without
        /// first checking for null.
        /// </summary>
        public BankInfo DBank { get; set; } = new BankInfo();

        public BankInfo SBank { get; set; } = new BankInfo();
    }

    public class BankInfo
    {
        public double Bank { get; set; }
        [Display(Name = "SectorSize(KB)")]
        public double SectorSize { get; set; }
        public double SectorNum { get; set; }
    }
}
