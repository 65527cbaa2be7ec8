/*
 * Loads every row of the first sheet of an embedded Excel resource into a static list of
 * ChipConfig once, from the static constructor, and then answers lookups by device id from that
 * list. Columns are mapped onto properties by property name or Display name. Bank columns are
 * routed by fixed header names into the two BankInfo objects.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using ExcelDataReader;

namespace EraseAndProg
{
    public static class ChipConfigHelper
    {
        static List<ChipConfig> lists;
        /// <summary>
        /// Runs once, on first use of the class, so the whole table has been read before any
        /// lookup.
        /// </summary>
        static ChipConfigHelper()
        {
            lists = new List<ChipConfig>();
            Init();
        }

        public static ChipConfig GetChipConfig(long id)
        {
            // Formats the id as uppercase hex with a 0x prefix and compares ignoring case, so 3054
            // becomes 0xBEE and matches a sheet value of 0xbee.
            return lists.FirstOrDefault(row => row.DeviceId.Equals("0x" + id.ToString("X"), StringComparison.OrdinalIgnoreCase));
        }
        public static ChipConfig GetChipConfig(string id)
        {
            // Exact, case-sensitive match on the stored text, so the caller must pass the id
            // exactly as it is written in the sheet.
            return lists.FirstOrDefault(row => row.DeviceId == id);
        }
        static void Init()
        {
            var fileName = "EraseAndProg.Configs.deviceid.xlsx";
            // Registers code-page encodings, which ExcelDataReader needs on .NET Core.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var assembly = Assembly.GetExecutingAssembly();
            using (var stream = assembly.GetManifestResourceStream(fileName))
            {
                using (var reader = ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(stream))
                {
                    // The first sheet row becomes the column names that all later matching relies
                    // on.
                    var ds = reader.AsDataSet(new ExcelDataReader.ExcelDataSetConfiguration()
                    {
                        ConfigureDataTable = _ => new ExcelDataReader.ExcelDataTableConfiguration() { UseHeaderRow = true }
                    });

                    PropertyInfo[] properties = typeof(ChipConfig).GetProperties();

                    var cols = ds.Tables[0].Columns;
                    foreach (DataRow dr in ds.Tables[0].Rows)
                    {
                        var config = new ChipConfig();
                        lists.Add(config);
                        foreach (DataColumn col in cols)
                        {
                            // Numeric cells arrive as double, so these unboxing casts require
                            // numeric cells in the bank columns.
                            if (col.ColumnName == "Bank")
                                config.DBank.Bank = (double)dr[col.ColumnName];
                            if (col.ColumnName == "SectorNum")
                                config.DBank.SectorNum = (double)dr[col.ColumnName];
                            if (col.ColumnName == "SectorSize (KB)")
                                config.DBank.SectorSize = (double)dr[col.ColumnName];

                            // Headers ending in _1 fill the second bank.
                            if (col.ColumnName == "Bank_1")
                                config.SBank.Bank = (double)dr[col.ColumnName];
                            if (col.ColumnName == "SectorNum_1")
                                config.SBank.SectorNum = (double)dr[col.ColumnName];
                            if (col.ColumnName == "SectorSize (KB)_1")
                                config.SBank.SectorSize = (double)dr[col.ColumnName];

                            // The first property whose name matches ignoring case, or whose
                            // Display name matches exactly, receives the cell. The cell value must
                            // already have the property's type for SetValue to succeed.
                            var pi = properties.FirstOrDefault(row => {
                                if (row.Name.Equals(col.ColumnName, StringComparison.OrdinalIgnoreCase))
                                    return true;
                                var display = row.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
                                return display != null && display.Name == col.ColumnName;
                            });

                            if (pi != null)
                                pi.SetValue(config, dr[col.ColumnName]);
                        }
                    }
                }
            }
        }
    }
}
