/*
 * Provides the block's window: an entries grid above a details panel, which shows either two bit
 * grids for a frame entry or the level, length and permanent fields for a bus entry.
 * OnActiveEntryChanged chooses the details from the type of the current entry's DisturbanceData
 * and stores the row index in the data. A bit grid rebuilds its columns only when it receives a
 * different array object; otherwise it only refreshes values and colours. Edits to the bits or bus
 * fields are written to the entry, marked as configuration changes, and the current row is then
 * refreshed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// The block's window: the entries table, and below it the bits of the current frame entry or
    /// the fields of the current bus entry.
    /// </summary>
    internal class MainForm : Form
    {
        private readonly DisturbanceBlockData mHostDistData;
        // set while the bus fields are filled from the entry, so their change events write nothing back
        private bool mIsShowingEntry = false;

        /// <summary>
        /// These fields are internal so that DisturbanceBlockComponent can reach mEntriesGrid
        /// directly for measurement and host events.
        /// </summary>
        internal ToolStripDropDownButton mNewButton;
        internal ToolStripButton mRemoveButton;
        internal ToolStripButton mMoveUpButton;
        internal ToolStripButton mMoveDownButton;
        internal EntriesGrid mEntriesGrid;
        internal BitsDataGrid mDataByteGrid;
        internal BitsDataGrid mInterByteGrid;
        internal FlowLayoutPanel mBusPanel;
        internal ComboBox mBusLevel;
        internal NumericUpDown mBusLength;
        internal CheckBox mBusPermanent;

        public DisturbanceBlockData HostDistData
        {
            get { return mHostDistData; }
        }

        public MainForm(DisturbanceBlockData data)
        {
            mHostDistData = data;
            // The controls must exist before the grid is initialized and before the restrictions
            // below switch them off.
            InitializeComponent();

            mEntriesGrid.Initialize(this);
            // In a limited version, the grids, every toolbar button and the bus fields are
            // disabled, so nothing can be edited.
            if (data.AppData.IsNoConfigurationAllowed)
            {
                mEntriesGrid.RestrictForLimitedVersions();
                mDataByteGrid.RestrictForLimitedVersions();
                mInterByteGrid.RestrictForLimitedVersions();
                mNewButton.Enabled = false;
                mRemoveButton.Enabled = false;
                mMoveUpButton.Enabled = false;
                mMoveDownButton.Enabled = false;
                mBusPanel.Enabled = false;
            }
        }

        /// <summary>
        /// The rows are filled once the grid's handle exists, which moves the current cell to the
        /// first row; then the entry that was current when the data was saved becomes current again.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // The stored index is read before ShowData, because filling the rows moves the current
            // cell to the first row.
            int currentEntryIndex = (int)mHostDistData.CurrentEntryIndex;
            mEntriesGrid.ShowData(mHostDistData);
            // If the stored index is past the last row, for example 5 with only 3 rows, the first
            // row stays current.
            if (currentEntryIndex < mEntriesGrid.Rows.Count)
            {
                mEntriesGrid.CurrentCell = mEntriesGrid.Rows[currentEntryIndex].Cells[(int)ColumnsEntries.colExecutions];
            }
            // This is called explicitly so that the details panel matches the current row even if
            // setting CurrentCell raised no change.
            OnActiveEntryChanged();
        }

        internal string GetControlInstanceTitle()
        {
            return Text;
        }

        /// <summary>
        /// Shows the bits or the bus fields of the current entry.
        /// </summary>
        internal void OnActiveEntryChanged()
        {
            DistEntryData entry = mEntriesGrid.GetCurrentRowData();
            // Each type test uses as, so an entry that is neither a frame nor a bus disturbance
            // hides both bit grids and the bus panel.
            DistDataFrame frame = (entry == null) ? null : entry.DisturbanceData as DistDataFrame;
            DistDataBus bus = (entry == null) ? null : entry.DisturbanceData as DistDataBus;

            // Only item 0 of each list is shown, and passing null hides that grid.
            ShowBits(mDataByteGrid, (frame == null) ? null : frame.NormalBytes[0]);
            ShowBits(mInterByteGrid, (frame == null) ? null : frame.InterBytes[0]);

            mBusPanel.Visible = (bus != null);
            if (bus != null)
            {
                // While this flag is set, OnBusFieldChanged ignores the change events raised by
                // these assignments. Without it, merely showing an entry would write the fields
                // back and mark the configuration as modified.
                mIsShowingEntry = true;
                mBusLevel.SelectedItem = bus.GetLevelAsStr();
                // NumericUpDown rejects a value outside its 0 to 65535 range, so a bus length
                // outside that range throws here.
                mBusLength.Value = bus.Length;
                mBusPermanent.Checked = bus.PermanentDisturbance;
                mIsShowingEntry = false;
            }

            // A negative row index (no current row) is stored as 0; for example, -1 gives 0.
            mHostDistData.CurrentEntryIndex = (uint)Math.Max(0, mEntriesGrid.GetCurrentRowIndex());
        }

        internal void OnUnhandledKeyDown(object sender, KeyEventArgs e)
        {
            // Only F1 is handled, by opening the main help page; other keys stay unhandled for the
            // caller.
            if (e.KeyCode == Keys.F1)
            {
                mHostDistData.AppData.ShowHelp(OnlineHelpPage.Main);
                e.Handled = true;
            }
        }

        internal void OnUnhandledKeyUp(object sender, KeyEventArgs e)
        {
            // no key acts on its release
        }

        private static void ShowBits(BitsDataGrid grid, IBitsArray bits)
        {
            // When no array is given, the grid is hidden and Tag is cleared, so the next array
            // always rebuilds the columns.
            grid.Visible = (bits != null);
            if (bits == null)
            {
                grid.Tag = null;
                return;
            }

            // Tag holds the array whose columns are shown. The same array skips the rebuild and
            // keeps the grid's single row, while a different array, such as one made by
            // UpdateDistByte, rebuilds the columns and the row.
            if (grid.Tag != bits)
            {
                grid.Tag = bits;
                grid.Rows.Clear();
                grid.Columns.Clear();
                // an interbyte space shows only the bits of its length
                InterByte interByte = bits as InterByte;
                // An interbyte space shows only as many columns as its Length, for example 15,
                // even if its BitStates array is longer.
                int bitsCount = (interByte != null) ? interByte.Length : bits.BitStates.Length;
                for (int i = 0; i < bitsCount; i++)
                {
                    DataGridViewColumn column = grid.Columns[grid.Columns.Add("bit" + i, bits.GetBitTitle(i))];
                    column.ToolTipText = bits.GetBitTitleTooltip(i);
                    column.SortMode = DataGridViewColumnSortMode.NotSortable;
                    column.Width = 44;
                }
                grid.Rows.Add();
            }

            // The loop runs over the grid's columns, so only as many value and state entries are
            // read as there are columns.
            for (int i = 0; i < grid.ColumnCount; i++)
            {
                DataGridViewCell cell = grid.Rows[0].Cells[i];
                // A negative value means unknown and is shown empty, so -1 gives "" and 1 gives
                // "1".
                cell.Value = (bits.BitValues[i] < 0) ? "" : bits.BitValues[i].ToString(DisturbanceBlockComponent.Culture);
                // Dominant bits are steel blue, recessive bits are gold, and other bits use the
                // window colour. The selection colours are set the same, so a selected cell still
                // shows its state.
                Color color = (bits.BitStates[i] == BitState.MakeDominant) ? Color.SteelBlue
                    : (bits.BitStates[i] == BitState.MakeRecissive) ? Color.Gold : SystemColors.Window;
                cell.Style.BackColor = color;
                cell.Style.SelectionBackColor = color;
                cell.Style.SelectionForeColor = SystemColors.WindowText;
            }
        }

        private void AddEntry(DistEntryType type)
        {
            DistEntryData entry = new DistEntryData(type, mHostDistData);
            // The entry is added to the data before the grid row is created for it.
            mHostDistData.AddEntry(entry);
            mEntriesGrid.AddNewRow(entry);
        }

        private void OnBitsGridCellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                ((BitsDataGrid)sender).ToggleDisturbance(e.ColumnIndex, e.RowIndex);
            }
        }

        /// <summary>
        /// The current row's entry is used because the bit grids always show the current entry's
        /// arrays.
        /// </summary>
        private void OnBitsGridUpdateDisturbance(object sender, BitsDataGrid.ChangedDisturbanceEventArgs cd)
        {
            DistEntryData entry = mEntriesGrid.GetCurrentRowData();
            if (entry != null)
            {
                entry.ConfigurationDataChanged();
                // the row refresh shows the current entry again, which redraws the bits
                mEntriesGrid.InvalidateDataOfCurrentRow();
            }
        }

        private void OnBusFieldChanged(object sender, EventArgs e)
        {
            DistEntryData entry = mEntriesGrid.GetCurrentRowData();
            DistDataBus bus = (entry == null) ? null : entry.DisturbanceData as DistDataBus;
            if (mIsShowingEntry || bus == null)
            {
                return;
            }
            // Index 1 selects recessive; any other index, including -1 when nothing is selected,
            // selects dominant.
            bus.Level = (mBusLevel.SelectedIndex == 1) ? BitState.MakeRecissive : BitState.MakeDominant;
            bus.Length = (int)mBusLength.Value;
            bus.PermanentDisturbance = mBusPermanent.Checked;
            entry.ConfigurationDataChanged();
            mEntriesGrid.InvalidateDataOfCurrentRow();
        }

        /// <summary>
        /// Both bit grids are read-only, so a cell click toggles a disturbance through
        /// OnBitsGridCellMouseClick instead of starting an edit.
        /// </summary>
        private BitsDataGrid CreateBitsGrid()
        {
            BitsDataGrid grid = new BitsDataGrid();
            grid.Dock = DockStyle.Top;
            grid.Height = 48;
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.ScrollBars = ScrollBars.None;
            grid.CellMouseClick += OnBitsGridCellMouseClick;
            grid.UpdateDisturbance += OnBitsGridUpdateDisturbance;
            return grid;
        }

        private void InitializeComponent()
        {
            Text = Strings.STR_WINDOW_TITLE;
            Icon = DistResources.window_icon;
            ClientSize = new Size(980, 420);

            mNewButton = new ToolStripDropDownButton("New", DistResources.new_icon);
            mNewButton.DropDownItems.Add("Header disturbance", null, delegate { AddEntry(DistEntryType.HeaderDisturbance); });
            mNewButton.DropDownItems.Add("Response disturbance", null, delegate { AddEntry(DistEntryType.ResponseDisturbance); });
            mNewButton.DropDownItems.Add("Bus disturbance", null, delegate { AddEntry(DistEntryType.BusDisturbance); });
            mRemoveButton = new ToolStripButton(Strings.STR_REMOVE, DistResources.delete_icon, delegate { mEntriesGrid.OnDelete_Click(); });
            mMoveUpButton = new ToolStripButton("Move up", DistResources.move_up_icon, delegate { mEntriesGrid.OnMoveUp_Click(); });
            mMoveDownButton = new ToolStripButton("Move down", DistResources.move_down_icon, delegate { mEntriesGrid.OnMoveDown_Click(); });
            ToolStrip toolStrip = new ToolStrip();
            toolStrip.Items.AddRange(new ToolStripItem[] { mNewButton, mRemoveButton, mMoveUpButton, mMoveDownButton });

            mEntriesGrid = new EntriesGrid();
            mEntriesGrid.Dock = DockStyle.Fill;
            mEntriesGrid.AllowUserToAddRows = false;
            mEntriesGrid.AllowUserToResizeRows = false;
            mEntriesGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            AddTextColumn("No.", true);
            mEntriesGrid.Columns.Add(new DataGridViewDisableButtonColumn { HeaderText = "Action" });
            AddTextColumn("Executions", false);
            AddTextColumn("Type", true);
            mEntriesGrid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Disturbed byte" });
            mEntriesGrid.Columns.Add(new DataGridViewEditComboBoxCellColumn { HeaderText = "Disturb after" });
            AddTextColumn("Level", true);
            AddTextColumn("Length", true);
            mEntriesGrid.Columns.Add(new DataGridViewComboBoxColumn { HeaderText = "Channel" });

            mDataByteGrid = CreateBitsGrid();
            mInterByteGrid = CreateBitsGrid();

            mBusLevel = new ComboBox();
            mBusLevel.DropDownStyle = ComboBoxStyle.DropDownList;
            mBusLevel.Items.AddRange(new object[] { "Dominant", "Recessive" });
            mBusLevel.SelectedIndexChanged += OnBusFieldChanged;
            mBusLength = new NumericUpDown();
            mBusLength.Maximum = ushort.MaxValue;
            mBusLength.ValueChanged += OnBusFieldChanged;
            mBusPermanent = new CheckBox();
            mBusPermanent.Text = "Permanent";
            mBusPermanent.CheckedChanged += OnBusFieldChanged;
            mBusPanel = new FlowLayoutPanel();
            mBusPanel.Dock = DockStyle.Top;
            mBusPanel.Height = 32;
            mBusPanel.Controls.Add(new Label { Text = "Level", AutoSize = true, Anchor = AnchorStyles.Left });
            mBusPanel.Controls.Add(mBusLevel);
            mBusPanel.Controls.Add(new Label { Text = "Length in bits", AutoSize = true, Anchor = AnchorStyles.Left });
            mBusPanel.Controls.Add(mBusLength);
            mBusPanel.Controls.Add(mBusPermanent);

            Panel detailsPanel = new Panel();
            detailsPanel.Dock = DockStyle.Bottom;
            detailsPanel.Height = 100;
            detailsPanel.Controls.Add(mBusPanel);
            detailsPanel.Controls.Add(mInterByteGrid);
            detailsPanel.Controls.Add(mDataByteGrid);

            Controls.Add(mEntriesGrid);
            Controls.Add(detailsPanel);
            Controls.Add(toolStrip);
        }

        /// <summary>
        /// Cells are reached by position, as OnLoad does with ColumnsEntries.colExecutions, so the
        /// order of the column additions in InitializeComponent fixes each column's index.
        /// </summary>
        private void AddTextColumn(string headerText, bool readOnly)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.HeaderText = headerText;
            column.ReadOnly = readOnly;
            mEntriesGrid.Columns.Add(column);
        }
    }
}
