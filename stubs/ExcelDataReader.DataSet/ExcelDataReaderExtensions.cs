// Stand-in for the package ExcelDataReader.DataSet, which the registry here does not serve: only
// the members that EraseAndProg's ChipConfigHelper calls, reading through the real ExcelDataReader.
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration>? ConfigureDataTable { get; set; }
    }

    public class ExcelDataTableConfiguration
    {
        /// <summary>
        /// The first row gives the column names.
        /// </summary>
        public bool UseHeaderRow { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>
        /// Every sheet as a DataTable. Cells stay as the reader gives them (string, double), empty
        /// cells are DBNull, and a repeated header gets the suffix "_1", "_2", ...
        /// </summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration? configuration = null)
        {
            var ds = new DataSet();
            reader.Reset();
            do
            {
                var table = new DataTable(reader.Name);
                var header = configuration?.ConfigureDataTable?.Invoke(reader)?.UseHeaderRow == true;
                while (reader.Read())
                {
                    if (header)
                    {
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var name = Convert.ToString(reader.GetValue(i));
                            if (string.IsNullOrEmpty(name))
                                name = "Column" + i;
                            var unique = name;
                            for (int n = 1; table.Columns.Contains(unique); n++)
                                unique = name + "_" + n;
                            table.Columns.Add(unique, typeof(object));
                        }
                        header = false;
                        continue;
                    }
                    while (table.Columns.Count < reader.FieldCount)
                        table.Columns.Add("Column" + table.Columns.Count, typeof(object));
                    var row = table.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                        row[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(row);
                }
                ds.Tables.Add(table);
            } while (reader.NextResult());
            return ds;
        }
    }
}
