/*
 * Shows a block of memory bytes as a grid of 16-byte rows, each with an address cell, value cells
 * and a text column. ShowType picks whether the 16 bytes appear as 16 single bytes, 8 two-byte
 * words or 4 four-byte words, and changing it rebuilds the columns through Reshape. Populate lays
 * out the bytes from StartAddr onward and adds rows through Invoke, so it and DoClear can be
 * called off the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace MemoryEdit
{
    public class MemGridView : DataGridView
    {
        /// <summary>
        /// Each value is the number of value cells per row, so every mode still covers 16 bytes per
        /// row (16×1, 8×2, 4×4).
        /// </summary>
        public enum EShowType
        {
            W8 = 16,
            W16 = 8,
            W32 = 4,
        }
        /// <summary>
        /// Address shown for the first row; each following row adds 16, so 0x1000 gives 0x00001000,
        /// then 0x00001010 and so on.
        /// </summary>
        public uint StartAddr { get; set; }
        private EShowType showType = EShowType.W32;

        /// <summary>
        /// Reshape runs before showType is assigned, so the new type is passed in explicitly rather
        /// than read back from ShowType.
        /// </summary>
        public EShowType ShowType
        {
            get { return showType; } set
            {
                if (showType != value)
                    Reshape(value);
                showType = value;
            }
        }
        public MemGridView()
        {
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            AllowUserToResizeRows = false;
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            Dock = DockStyle.Fill;
            Location = new Point(0, 0);
            RowHeadersVisible = false;
            RowTemplate.Height = 25;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            Reshape();
        }
        /// <summary>
        /// Zero is not a member of EShowType and means use the current ShowType; the constructor
        /// relies on this to build the default W32 layout. Columns are rebuilt from scratch in the
        /// order Address, value columns, Ascii, and Populate's row arrays must follow that order.
        /// </summary>
        private void Reshape(EShowType stype = 0)
        {
            if (stype == 0)
                stype = ShowType;
            Columns.Clear();
            Columns.Add(new DataGridViewTextBoxColumn()
            {
                AutoSizeMode = DataGridViewAutoSizeColumnMode.ColumnHeader,
                HeaderText = "Address",
                MinimumWidth = 120,
                Name = "Address",
                ReadOnly = true,
                Resizable = DataGridViewTriState.True,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            // Headers are the hex byte offset within the row, and MaxInputLength allows two hex
            // digits per byte: W16 gives headers 0, 2, 4 … E with four digits, and W32 gives 0, 4,
            // 8, C with eight.
            if (stype == EShowType.W8)
            {
                for (int i = 0; i < 16; i++)
                    Columns.Add(new DataGridViewTextBoxColumn()
                    {
                        HeaderText = string.Format("{0:X}", i),
                        MaxInputLength = 2,
                    });
            }
            if (stype == EShowType.W16)
            {
                for (int i = 0; i < 8; i++)
                    Columns.Add(new DataGridViewTextBoxColumn()
                    {
                        HeaderText = string.Format("{0:X}", i * 2),
                        MaxInputLength = 4,
                    });
            }
            if (stype == EShowType.W32)
            {
                for (int i = 0; i < 4; i++)
                    Columns.Add(new DataGridViewTextBoxColumn()
                    {
                        HeaderText = string.Format("{0:X}", i * 4),
                        MaxInputLength = 8,
                    });
            }
            Columns.Add(new DataGridViewTextBoxColumn()
            {
                AutoSizeMode = DataGridViewAutoSizeColumnMode.AllCells,
                HeaderText = "Ascii",
                MinimumWidth = 200,
                Name = "Ascii",
                ReadOnly = true,
                Resizable = DataGridViewTriState.True,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        internal void DoClear()
        {
            // Invoke runs the clear on the control's UI thread, where grid rows must be changed.
            this.Invoke(() => { Rows.Clear(); });
        }
        /// <summary>
        /// Each row consumes 16 bytes starting at idx. The text cell is decoded from those same 16
        /// bytes before idx moves past them. Rows are cleared first, then each row is added through
        /// its own Invoke call.
        /// </summary>
        internal void Populate(List<byte> bytesRead)
        {
            uint addr = StartAddr;
            int idx = 0;
            this.Invoke(() => { Rows.Clear(); });
            switch (ShowType)
            {
                case EShowType.W8:
                    while (idx < bytesRead.Count)
                    {
                        List<object> items = new List<object>(18);

                        items.Add(string.Format("0x{0:X8}", addr));
                        addr += 16;
                        var ascii = Encoding.UTF8.GetString(bytesRead.GetRange(idx, 16).ToArray());
                        for (int i = 0; i < 16; i++)
                            items.Add(string.Format("{0:X2}", bytesRead[idx++]));
                        items.Add(ascii);
                        this.Invoke(() => { Rows.Add(items.ToArray()); });
                    }
                    break;
                case EShowType.W16:
                    while (idx < bytesRead.Count)
                    {
                        List<object> items = new List<object>(10);

                        items.Add(string.Format("0x{0:X8}", addr));
                        addr += 16;
                        var ascii = Encoding.UTF8.GetString(bytesRead.GetRange(idx, 16).ToArray());
                        for (int i = 0; i < 8; i++)
                        {
                            // BitConverter uses the machine's byte order, so on a little-endian
                            // machine the bytes 34 12 show as 1234.
                            items.Add(string.Format("{0:X4}", BitConverter.ToUInt16(bytesRead.GetRange(idx, 2).ToArray())));
                            idx += 2;
                        }
                        items.Add(ascii);
                        this.Invoke(() => { Rows.Add(items.ToArray()); });
                    }
                    break;
                case EShowType.W32:
                    while (idx < bytesRead.Count)
                    {
                        List<object> items = new List<object>(6);

                        items.Add(string.Format("0x{0:X8}", addr));
                        addr += 16;
                        var ascii = Encoding.UTF8.GetString(bytesRead.GetRange(idx, 16).ToArray());
                        for (int i = 0; i < 4; i++)
                        {
                            // As in the two-byte case, the bytes 78 56 34 12 show as 12345678 on a
                            // little-endian machine.
                            items.Add(string.Format("{0:X8}", BitConverter.ToUInt32(bytesRead.GetRange(idx, 4).ToArray())));
                            idx += 4;
                        }
                        items.Add(ascii);
                        this.Invoke(() => { Rows.Add(items.ToArray()); });
                    }
                    break;
            }
        }
    }
}
