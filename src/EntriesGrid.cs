/*
 * Shows each disturbance entry of a DisturbanceBlockData model as one grid row and turns the
 * user's edits, clicks and keys into changes on that model. Each row's Tag holds its
 * DistEntryData, and InvalidateData rewrites the row's cells from that entry after every change. A
 * user edit travels through OnCurrentCellDirtyStateChanged, OnCellValidating, OnCellParsing and
 * OnCellValueChanged, which updates the entry, refills the dependent combo boxes and then redraws
 * the row. The shared flag mIsDataProcessing marks cell writes made by the code itself, so those
 * handlers ignore them. Initialize must run before ShowData or any other member, because most
 * members use mMainForm and mContextMenu without a null check.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
  // ====================================================================
  // Class: EntriesGrid

  internal class EntriesGrid : System.Windows.Forms.DataGridView
  {
    /// <summary>
    /// Owning form, set by Initialize. It supplies HostDistData and AppData for the channel and
    /// frame lists, and it receives the active-entry and unhandled-key notifications.
    /// </summary>
    private MainForm mMainForm = null;
    /// <summary>
    /// Entry model. Only the first ShowData call assigns it; later calls keep the first instance.
    /// It provides index positions, removal and reordering of entries.
    /// </summary>
    private DisturbanceBlockData mData = null;
    ///<summary>Contains a reference to the currently selected row</summary>
    private DataGridViewRow mCurrentRow = null;
    /// <summary>
    /// Built by Initialize with a single Remove item. OnCellMouseClick shows it only over rows that
    /// are not the new-row placeholder.
    /// </summary>
    private ContextMenuStrip mContextMenu = null;
    /// <summary>
    /// Orders the LIN frames listed in the trigger-frame combo box.
    /// </summary>
    private FrameNameComparer mFrameNameComparer;
    /// <summary>
    /// True while the grid writes cell values itself. OnCellParsing, OnCellValueChanged and
    /// OnCurrentCellDirtyStateChanged then return early, so a programmatic write is not applied
    /// back to the entry. The Fill methods save and restore the previous value, so they can nest
    /// inside InvalidateData.
    /// </summary>
    private bool mIsDataProcessing = false;
    /// <summary>
    /// Nothing sets it: the Delete key removes rows through OnDelete_Click, so OnUserDeletingRow
    /// cancels every other row deletion.
    /// </summary>
    private bool mRowsDeletionConfirmed = false;
    /// <summary>
    /// Set by ProcessDialogKey while it moves the current cell and moves it back. During that time
    /// OnCurrentCellChanged neither updates mCurrentRow nor notifies the main form.
    /// </summary>
    private bool mIgnoreCurrentCellChange = false;

    /// <summary> 
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Creates only the component container; the context menu and the model wiring are set up later
    /// by Initialize.
    /// </summary>
    public EntriesGrid()
    {
      InitializeComponent();
      mFrameNameComparer = new FrameNameComparer();
    }

    /// <summary>
    /// Stays null until Initialize has run.
    /// </summary>
    public ContextMenuStrip RowContextMenu
    {
      get { return mContextMenu; }
    }

    /// <summary>
    /// Throws on a null form, builds the Remove context menu, and subscribes to runtime changes so
    /// the action buttons can follow the real-time state.
    /// </summary>
    internal void Initialize(MainForm formInstance)
    {
      if (formInstance == null)
      {
        throw new ArgumentNullException("formInstance");
      }
      mMainForm = formInstance;

      //Context menu
      mContextMenu = new ContextMenuStrip();
      mContextMenu.Items.Add(Strings.STR_REMOVE);
      if (mContextMenu.Items.Count > 0)
      {
        mContextMenu.Items[0].Click += new EventHandler(OnContextMenuCommand_Remove);
        mContextMenu.Items[0].Image = DistResources.delete_icon;
      }

      // Any change to runtime data redraws only the action column, through
      // HostDistData_RuntimeDataModified.
      mMainForm.HostDistData.RuntimeDataModified += new EventHandler(HostDistData_RuntimeDataModified);
    }

    private void SetColumnsWeights()
    {
    }

    /// <summary>
    /// Makes the whole grid read-only and disables the context menu. It must follow Initialize,
    /// since mContextMenu is still null before it.
    /// </summary>
    public void RestrictForLimitedVersions()
    {
      ReadOnly = true;
      mContextMenu.Enabled = false;
    }

    protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
    {
      base.OnCellMouseClick(e);

      // A right-click on a row that is not yet selected replaces the selection with that row. A
      // right-click on a row that is already selected keeps a multi-row selection, so Remove acts
      // on all selected rows.
      if ((e.Button == MouseButtons.Right) &&
          (e.RowIndex >= 0 && e.RowIndex < Rows.Count))
      {
        if (!Rows[e.RowIndex].Selected)
        {
          ClearSelection();
          Rows[e.RowIndex].Selected = true;
          // The executions cell is made current so that CurrentRow follows the clicked row.
          CurrentCell = Rows[e.RowIndex].Cells[(int)ColumnsEntries.colExecutions];
        }

        // The new-row placeholder has no entry to remove, so no menu appears for it.
        if (!Rows[e.RowIndex].IsNewRow)
        {
          // Control.MousePosition is in screen coordinates, so it is converted to client
          // coordinates before the menu is shown.
          mContextMenu.Show(this, this.PointToClient(Control.MousePosition));
        }
      }
    }

    /// <summary>
    /// Removes the entry behind the deleted row from the model, then redraws every row, because the
    /// serial column shows each entry's model index and those indexes shift.
    /// </summary>
    protected override void OnUserDeletedRow(DataGridViewRowEventArgs e)
    {
      if (e.Row.Tag is DistEntryData)
      {
        mData.RemoveEntry(e.Row.Tag as DistEntryData);
      }

      base.OnUserDeletedRow(e);
      InvalidateData();
    }

    /// <summary>
    /// Unless deletion was confirmed, every user deletion is cancelled. When it goes ahead, the row
    /// above is selected afterwards: deleting row 3 selects row 2, and deleting row 0 keeps index
    /// 0, which SetSelectedRow clamps.
    /// </summary>
    protected override void OnUserDeletingRow(DataGridViewRowCancelEventArgs e)
    {
      if (mRowsDeletionConfirmed && e.Cancel != true)
      {
        uint prevRowIndex = e.Row.Cells[0].RowIndex > 0 ? (uint)(e.Row.Cells[0].RowIndex - 1) : 0;
        base.OnUserDeletingRow(e);
        SetSelectedRow(prevRowIndex);
      }
      else
      {
        e.Cancel = true;
      }
    }

    /// <summary>
    /// Only the trigger-frame column is checked here. A DataGridViewComboBoxCell raises DataError
    /// for a value missing from its Items. So typed text is first mapped to a valid frame text by
    /// the entry, and that text is added to the list and set as the value when it is new.
    /// </summary>
    protected override void OnCellValidating(DataGridViewCellValidatingEventArgs e)
    {
      base.OnCellValidating(e);
    
      DistEntryData entry = this.Rows[e.RowIndex].Tag as DistEntryData;
      if (entry == null)
      {
        return;
      }

      if (e.ColumnIndex == (int)ColumnsEntries.colDistAfterHeader)
      {
        DataGridViewComboBoxCell colCell = (DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[e.ColumnIndex];
        string newText = e.FormattedValue.ToString();
        newText = entry.GetValidIDTextByInputText(newText);
        if (newText != null && colCell.Items.Contains(newText) == false)
        {
          colCell.Items.Add(newText);
          colCell.Value = newText;
        }
      }
    }

    /// <summary>
    /// Runs before OnCellValueChanged. It returns early for values written by the code, for null
    /// values and for values that are already parsed.
    /// </summary>
    protected override void OnCellParsing(DataGridViewCellParsingEventArgs e)
    {
      base.OnCellParsing(e);

      if (mIsDataProcessing)
      {
        return;
      }

      if (e == null ||
          e.Value == null ||
          e.ParsingApplied == true)
      {
        return;
      }
      
      DistEntryData entry = this.Rows[e.RowIndex].Tag as DistEntryData;
      if (entry == null)
      {
        return;
      }

      // The trigger-frame text is marked as parsed and kept unchanged; OnCellValueChanged turns it
      // into an ID later.
      if (e.ColumnIndex == (int)ColumnsEntries.colDistAfterHeader)
      {
        e.ParsingApplied = true;
        return;
      }

      // Executions text becomes a count through the entry, so the cell value arrives at
      // OnCellValueChanged already converted.
      if (e.ColumnIndex == (int)ColumnsEntries.colExecutions)
      {
        e.Value = entry.GetExecutionsCountFromText(e.Value.ToString());
        e.ParsingApplied = true;
      }
    }

    /// <summary>
    /// Applies a user edit to the entry. The read-only or derived columns in the first case group
    /// return without redrawing. The edited columns update the model, refill the combo boxes that
    /// depend on them, and then redraw the row from the entry.
    /// </summary>
    protected override void OnCellValueChanged(DataGridViewCellEventArgs e)
    {
      base.OnCellValueChanged(e);
      if (mIsDataProcessing)
      {
        return;
      }
      
      // Rejects header-row indexes and out-of-range rows before the row's Tag is read.
      if (e == null ||
          (e.RowIndex < 0 || e.RowIndex >= this.Rows.Count) ||
          this.Rows[e.RowIndex].Cells[e.ColumnIndex] == null)
      {
        return;
      }
      
      DistEntryData entry = this.Rows[e.RowIndex].Tag as DistEntryData;
      if (entry == null)
      {
        return;
      }

      switch ((ColumnsEntries)e.ColumnIndex)
      {
        case ColumnsEntries.colSerial:
        case ColumnsEntries.colAction:
        case ColumnsEntries.colDistType:
        case ColumnsEntries.colDistLevel:
        case ColumnsEntries.colDistLen:
        default:
          return;

        case ColumnsEntries.colExecutions:
          {
            // Only frame disturbances carry an executions count. Other entries have a read-only,
            // blank executions cell.
            DistDataFrame distFrame = entry.DisturbanceData as DistDataFrame;
            object value = this.Rows[e.RowIndex].Cells[e.ColumnIndex].Value;
            if (distFrame != null &&
              value != null)
            {
              string strExe = value.ToString();
              // A non-numeric value leaves the switch without changing the model. The redraw after
              // the switch then rewrites the cell from the entry, which restores the previous
              // count.
              int exe = 1;
              if (Int32.TryParse(strExe, out exe) == false)
              {
                break;
              }

              distFrame.ModifyExecutionsToExpect(exe);
            }
          }
          break;

        case ColumnsEntries.colDistByte:
          {
            string cellText = this.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            entry.UpdateDistByteByInputText(cellText);
            if (entry.DistType == DistEntryType.HeaderDisturbance)
            {
              entry.InitializeHeaderByteValue();
            }
            else if (entry.DistType == DistEntryType.ResponseDisturbance)
            {
              entry.InitializeResponseByteValue();
            }

            if (entry.IsInterByteDisturbance())
            {
              entry.InitializeInterByteDisturbance();
            }

            FillDistByteComboBox((DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[e.ColumnIndex], entry);
          }
          break; 

        case ColumnsEntries.colDistAfterHeader:
          {
            string cellText = this.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString();
            entry.UpdateDistAfterIdByInputText(cellText);
            entry.InitializeResponseByteValue();
            FillDistAfterHeaderComboBox((DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[e.ColumnIndex], entry);
            FillDistByteComboBox((DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[(int)ColumnsEntries.colDistByte], entry);
          }
          break;

        case ColumnsEntries.colChannel:
          {
            // modify the channel
            int oldChannel = entry.ChannelIndex;
            int newChannel = ApplicationData.GetChannelFromText(this.Rows[e.RowIndex].Cells[e.ColumnIndex].Value.ToString());
            entry.ModifyChannelIndex(newChannel);
            // if we had to add a new channel to the table, fix the combobox cell            
            if (oldChannel != newChannel && mData.AppData.GetChannelData(oldChannel) == null)
            {
              DataGridViewComboBoxCell channelCell = (DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[e.ColumnIndex];
              FillChannelsComboBox(channelCell, newChannel);
            }

            // Frames belong to a channel, so the trigger-frame and byte lists must be rebuilt for
            // the new channel.
            FillDistAfterHeaderComboBox((DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[(int)ColumnsEntries.colDistAfterHeader], entry);
            FillDistByteComboBox((DataGridViewComboBoxCell)this.Rows[e.RowIndex].Cells[(int)ColumnsEntries.colDistByte], entry);
          }
          break;
      }

      // Update the content of all disturbances and the current RT action,
      // if the edited disturbance was active or if disturbances with
      // relations were modified.
      InvalidateData(Rows[e.RowIndex]);
    }

    // Performed on user changed combobox selection
    // Is performed before the OnCellValueChanged processing
    protected override void OnCurrentCellDirtyStateChanged(EventArgs e)
    {
      // Raised while the user changes a combo box selection, before OnCellValueChanged.
      base.OnCurrentCellDirtyStateChanged(e);
      if (mIsDataProcessing)
      {
        return;
      }
      
      // when the currently edited cell is of type combobox, then end the current edit
      // so the changes will be applied here, and update the grid.
      if (CurrentCell is System.Windows.Forms.DataGridViewComboBoxCell)
      {
        // Committing and ending the edit right away makes a combo box choice take effect at once,
        // rather than only when the user leaves the cell.
        CommitEdit(DataGridViewDataErrorContexts.Commit);
        EndEdit();
      }
    }

    /// <summary>
    /// A single click on a combo box cell starts editing and drops the list open, so the user does
    /// not need a second click. The index checks skip header cells, which report -1.
    /// </summary>
    protected override void OnCellClick(DataGridViewCellEventArgs e)
    {
      base.OnCellClick(e);

      if (null != e && 
        (e.RowIndex >= 0 && e.RowIndex < Rows.Count) && 
        (e.ColumnIndex >= 0 && e.ColumnIndex < Columns.Count))
      {
        DataGridViewComboBoxCell cell = this.Rows[e.RowIndex].Cells[e.ColumnIndex] as DataGridViewComboBoxCell;
        if (cell != null && cell.IsInEditMode == false)
        {
          // BeginEdit(true) creates the EditingControl that is checked below. Without it there is
          // no ComboBox to drop down.
          this.BeginEdit(true);
          if (cell.DataGridView.EditingControl != null)
          {
            ComboBox comboBox = cell.DataGridView.EditingControl as ComboBox;
            if(comboBox != null)
            {
              comboBox.DroppedDown = true;
            }
          }
        }
      }
    }

    protected override void OnCellContentClick(DataGridViewCellEventArgs e)
    {
      base.OnCellContentClick(e);
      // Reacts only to the action column and ignores the header row. A disabled button cell
      // ignores clicks.
      if (e.ColumnIndex == (int)ColumnsEntries.colAction && e.RowIndex >= 0)
      {
        DataGridViewDisableButtonCell cell = this.Rows[e.RowIndex].Cells[e.ColumnIndex] as DataGridViewDisableButtonCell;
        if (cell == null || !cell.Enabled)
        {
          return;
        }
        
        // Mouse capture is released while the real-time action runs and restored to its earlier
        // state afterwards.
        bool capture = this.Capture;
        Capture = false;

        PerformAction(this.Rows[e.RowIndex]);
        Capture = capture;
      }
    }

    protected override void OnCurrentCellChanged(EventArgs e)
    {
      base.OnCurrentCellChanged(e);
      if (mIgnoreCurrentCellChange)
      {
        return;
      }
      
      // Moves within the same row do not notify the main form; only a change of row does.
      if (mCurrentRow != CurrentRow)
      {
        mCurrentRow = CurrentRow;
        mMainForm.OnActiveEntryChanged();
      }
    }

    protected override bool ProcessDataGridViewKey(KeyEventArgs e)
    {
      // Return while a cell is being edited moves right, or left in the last column, which commits
      // the edit. The current cell is then put back, so Enter commits the edit without leaving the
      // cell. Return outside edit mode starts editing instead.
      if (CurrentCell != null && e.KeyCode == Keys.Return)
      {
        bool retVal = true;
        DataGridViewCell prevCurrent = CurrentCell;
        // Do not allow selection of another cell
        if (CurrentCell.IsInEditMode)
        {
          retVal = CurrentCell.ColumnIndex < Columns.Count - 1 ? ProcessRightKey(e.KeyData) : ProcessLeftKey(e.KeyData);
          CurrentCell = prevCurrent;
        }
        else
        {
          BeginEdit(true);
        }
        return retVal;
      }

      if (Keys.Left == e.KeyData || Keys.Right == e.KeyData)
      {
        // Inside an editing DataGridViewEditComboBoxCell, Left and Right move the text caret
        // instead of moving to a neighbouring cell.
        DataGridViewEditComboBoxCell cell = CurrentCell as DataGridViewEditComboBoxCell;
        if (cell != null && cell.IsInEditMode)
        {
          cell.MoveCursor(e.KeyData);
          return true;
        }
      }

      if (SelectedRows != null && SelectedRows.Count > 0 &&
        e.KeyCode == Keys.Delete)
      {
        // When configuration is not allowed, Delete is swallowed and nothing is removed.
        if (mData.AppData.IsNoConfigurationAllowed)
        {
          return true;
        }
        // Mono's base key handling removes the selected rows without raising UserDeletingRow and
        // UserDeletedRow, so the rows and their entries are removed here, after the confirmation
        // that the Remove command asks for.
        OnDelete_Click();
        return true;
      }

      return base.ProcessDataGridViewKey(e);
    }

    /// <summary>
    /// Return and Tab are handled like Return in ProcessDataGridViewKey: the edit is committed by
    /// moving to a neighbouring cell, and then the current cell is restored. Because
    /// mIgnoreCurrentCellChange is set, those temporary moves never reach OnCurrentCellChanged.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
      mIgnoreCurrentCellChange = true;
      DataGridViewCell prevCell = null;

      if (CurrentCell != null)
      {
        if (keyData == Keys.Return ||
            keyData == Keys.Tab)
        {
          prevCell = CurrentCell;
          bool retVal = CurrentCell.ColumnIndex < Columns.Count - 1 ? ProcessRightKey(keyData) : ProcessLeftKey(keyData); 
          CurrentCell = prevCell;
          mIgnoreCurrentCellChange = false;
          return retVal;
        }
      }

      // Ctrl+A selects all text in an editing combo cell and still falls through to the base
      // handling below.
      if ((Keys.A | Keys.Control) == keyData)
      {
        DataGridViewEditComboBoxCell cell = CurrentCell as DataGridViewEditComboBoxCell;
        if (cell != null && cell.IsInEditMode)
        {
          cell.SelectAll();
        }
      }

      // After base processing, the current cell is restored, so the dialog keys handled here never
      // change the current cell.
      prevCell = CurrentCell;
      bool isDialogKeyProcessedByBase = base.ProcessDialogKey(keyData);
      CurrentCell = prevCell;
      mIgnoreCurrentCellChange = false;
      return isDialogKeyProcessedByBase;      
    }

    /// <summary>
    /// Keys the grid does not handle are passed to the main form, so that form-level keys still
    /// work while the grid has focus.
    /// </summary>
    protected override void OnKeyDown(KeyEventArgs e)
    {
      base.OnKeyDown(e);
      if (!e.Handled)
      {
        mMainForm.OnUnhandledKeyDown(this, e);
      }
    }

    protected override void OnKeyUp(KeyEventArgs e)
    {
      base.OnKeyUp(e);
      if (!e.Handled)
      {
        mMainForm.OnUnhandledKeyUp(this, e);
      }
    }

    /// <summary>
    /// Only the action buttons depend on runtime state. The placeholder row is skipped because
    /// InvalidateActionColumn throws for a row without an entry.
    /// </summary>
    internal void HostDistData_RuntimeDataModified(object sender, EventArgs e)
    {
      foreach (DataGridViewRow row in this.Rows)
      {
        if (!row.IsNewRow)
        {
          InvalidateActionColumn(row);
        }
      }
    }

    /// <summary>
    /// For database, option, channel and network-name events, an open edit is ended first, so the
    /// combo box lists can be rebuilt without an active editor. Every row with an entry then gets
    /// fresh frame, byte and channel lists and a full redraw.
    /// </summary>
    internal void OnCANwinEvent(CANwinEvent eventType)
    {
      switch (eventType)
      {
        case CANwinEvent.DbChange:
        case CANwinEvent.GlobalOptionsChange:
        case CANwinEvent.ChannelAttachmentChanged:
        case CANwinEvent.ChannelConfigurationChanged:
        case CANwinEvent.NetworkNameChanged:
          {
            if (null != CurrentCell && CurrentCell.IsInEditMode)
            {
              this.EndEdit();
            }

            foreach (DataGridViewRow row in Rows)
            {
              DistEntryData entry = row.Tag as DistEntryData;
              if (entry != null)
              {
                // As the used frame set may has been modified, fill the nessecary columns new.
                FillDistByteComboBox((DataGridViewComboBoxCell)row.Cells[(int)ColumnsEntries.colDistByte], entry);
                FillDistAfterHeaderComboBox((DataGridViewComboBoxCell)row.Cells[(int)ColumnsEntries.colDistAfterHeader], entry);

                DataGridViewComboBoxCell channelCell = (DataGridViewComboBoxCell)row.Cells[(int)ColumnsEntries.colChannel];
                FillChannelsComboBox(channelCell, entry.ChannelIndex);

                InvalidateData(row);
              }
            }

            break;
          }
        case CANwinEvent.LinHWChange:
          {
            break;
          }
      }
    }

    internal void OnContextMenuCommand_Remove(object sender, EventArgs e)
    {
      OnDelete_Click();
    }

    /// <summary>
    /// Every row that holds a selected cell becomes selected as well: selected cells in rows 2 and
    /// 5 make both rows removable. After the Yes confirmation, each selected row and its entry are
    /// removed.
    /// </summary>
    internal void OnDelete_Click()
    {
      if (SelectedCells.Count > 0)
      {
        // ensure the containing rows of all selected cells are selected.
        foreach (DataGridViewCell cell in SelectedCells)
        {
          if (this.Rows[cell.RowIndex].Selected == false)
          {
            this.Rows[cell.RowIndex].Selected = true;
          }
        }
      }

      if (SelectedRows.Count > 0 &&
        MessageBox.Show(Strings.STR_ENTRY_DEL_CONFIRM,
                         Strings.STR_WINDOW_TITLE,
                         MessageBoxButtons.YesNo) == DialogResult.Yes)
      {
        bool removedAtLeastOneEntry = false;
        // Tracks the lowest removed index so that selection lands nearby. Removing rows 4 and 2
        // out of 6 leaves 4 rows, and index 2 becomes selected.
        uint row = (uint)(SelectedRows.Count > 0 ? SelectedRows[0].Cells[0].RowIndex : 0);

        foreach (DataGridViewRow r in SelectedRows)
        {
          row = System.Math.Min(row, (uint)r.Cells[0].RowIndex);
          this.Rows.Remove(r);

          // Remove the data from the model
          if (r.Tag is DistEntryData)
          {
            mData.RemoveEntry(r.Tag as DistEntryData);
            removedAtLeastOneEntry = true;
          }
        }

        // The grid is redrawn and a row selected only when an entry really left the model.
        if (removedAtLeastOneEntry == true)
        {
          InvalidateData();
          SetSelectedRow(row);
        }
      }
    }

    /// <summary>
    /// Moves the current entry one place up in the model and in the grid, and keeps the same column
    /// current. An entry already at model index 0 stays where it is.
    /// </summary>
    internal void OnMoveUp_Click()
    {
      DataGridViewCell prevCell = CurrentCell;
      if (prevCell == null)
      {
        return;
      }
      int rowIndex = prevCell.RowIndex;
      if (rowIndex < 0 || rowIndex >= Rows.Count)
      {
        return;
      }
      int columnIndex = prevCell.ColumnIndex;

      DistEntryData curEntry = Rows[rowIndex].Tag as DistEntryData;
      if (curEntry == null)
      {
        return;
      }

      int index = (int)mData.GetIndexPosition(curEntry);
      if (index == 0)
      {
        return;
      }

      // The model is changed first. The grid row is then moved to match, and the redraw renumbers
      // every serial cell from the new model order.
      mData.MoveEntryUp(index);

      if (rowIndex > 0)
      {
        DataGridViewRow row = Rows[rowIndex];
        Rows.RemoveAt(rowIndex);
        Rows.Insert(rowIndex - 1, row);
      }
      InvalidateData();

      // Remove current selection and select the previous row
      ClearSelection();
      // Clamped at row 0, so moving the first grid row still selects a valid row.
      Rows[System.Math.Max(0, rowIndex - 1)].Selected = true;
      CurrentCell = Rows[System.Math.Max(0, rowIndex - 1)].Cells[columnIndex];
    }

    /// <summary>
    /// Mirror of OnMoveUp_Click. It returns when the entry's model index is not below the grid's
    /// row count.
    /// </summary>
    internal void OnMoveDown_Click()
    {
      DataGridViewCell prevCell = CurrentCell;
      if (prevCell == null)
      {
        return;
      }
      int rowIndex = prevCell.RowIndex;
      if (rowIndex < 0 || rowIndex >= Rows.Count)
      {
        return;
      }
      int columnIndex = prevCell.ColumnIndex;

      DistEntryData curEntry = Rows[rowIndex].Tag as DistEntryData;
      if (curEntry == null)
      {
        return;
      }

      int index = (int)mData.GetIndexPosition(curEntry);

      if (Rows.Count <= index)
      {
        return;
      }

      mData.MoveEntryDown(index);

      // The last row is not moved in the grid. Selection is clamped to the last row below.
      if (rowIndex < (Rows.Count - 1))
      {
        DataGridViewRow row = Rows[rowIndex];
        Rows.RemoveAt(rowIndex);
        Rows.Insert(rowIndex + 1, row);
      }
      InvalidateData();

      // Remove current selection and select the next row
      ClearSelection();
      Rows[System.Math.Min(rowIndex + 1, Rows.Count - 1)].Selected = true;
      CurrentCell = Rows[System.Math.Min(rowIndex + 1, Rows.Count - 1)].Cells[columnIndex];
    }

    /// <summary>
    /// Follows mCurrentRow as tracked by OnCurrentCellChanged, not the live CurrentRow. It returns
    /// null when no row is tracked or the row has no entry.
    /// </summary>
    internal DistEntryData GetCurrentRowData()
    {
      if (mCurrentRow!= null)
      {
        return mCurrentRow.Tag as DistEntryData;
      }
      return null;
    }

    /// <summary>
    /// Returns 0 when no row is tracked. Rows.IndexOf returns -1 for a tracked row that is no
    /// longer in the grid.
    /// </summary>
    internal int GetCurrentRowIndex()
    {
      int curRowIdx = 0;
      if (mCurrentRow != null)
      {
        curRowIdx = Rows.IndexOf(mCurrentRow);
      }
      return curRowIdx;
    }

    private void SetSelectedRow(uint rowIndex)
    {
      // An index past the end is clamped to the last row: with 3 rows, index 5 becomes 2. With no
      // rows, the cast wraps to uint.MaxValue, so the check below skips the selection.
      uint newIndex = (uint)Rows.Count <= rowIndex ? System.Math.Max(0u, (uint)(Rows.Count - 1)) : rowIndex;

      if (Rows.Count > newIndex)
      {
        ClearSelection();
        Rows[(int)newIndex].Selected = true;
        // The executions cell is made current, so CurrentRow follows the selected row.
        CurrentCell = Rows[(int)newIndex].Cells[(int)ColumnsEntries.colExecutions];
      }
    }

    /// <summary>
    /// Rebuilds every row from the model's entries in order and makes the first row's executions
    /// cell current. A null argument throws even when a model is already kept.
    /// </summary>
    internal void ShowData(DisturbanceBlockData data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      SetColumnsWeights();
      Rows.Clear();

      if (mData == null)
      {
        mData = data;
      }

      foreach (DistEntryData entry in mData.Entries)
      {
        AddNewRow(entry);
      }

      if (mData.Entries.Count > 0)
      {
        CurrentCell = Rows[0].Cells[(int)ColumnsEntries.colExecutions];
      }
    }

    internal void AddNewRow(DistEntryData entry)
    {
      // Rows.Add(1) appends one empty row and returns its index. That row is filled from the
      // entry, selected and made current.
      int rowIdx = Rows.Add(1);
      DataGridViewRow row = Rows[rowIdx];
      FillRowWithData(row, entry);
      // selects the newly created row
      Rows[rowIdx].Selected = true;

      CurrentCell = row.Cells[(int)ColumnsEntries.colExecutions];      
    }

    private void FillRowWithData(DataGridViewRow row, DistEntryData entry)
    {
      if (row == null)
      {
        return;
      }

      // The Tag is set first, because the Fill methods and InvalidateData read the entry from the
      // row. The combo box lists are built before InvalidateData writes values into those cells.
      row.Tag = entry;
      FillDistByteComboBox((DataGridViewComboBoxCell)row.Cells[(int)ColumnsEntries.colDistByte], entry);
      FillDistAfterHeaderComboBox((DataGridViewComboBoxCell)row.Cells[(int)ColumnsEntries.colDistAfterHeader], entry);
      FillChannelsComboBox((DataGridViewComboBoxCell)row.Cells[(int)ColumnsEntries.colChannel], entry.ChannelIndex);
      InvalidateData(row);
    }

    private void InvalidateData()
    {
      foreach (DataGridViewRow row in Rows)
      {
        // The new-row placeholder has no entry to show.
        if (!row.IsNewRow)
        {
          InvalidateData(row);
        }
      }
    }

    internal void InvalidateDataOfCurrentRow()
    {
      if(null != mCurrentRow)
        InvalidateData(mCurrentRow);
    }
    /// <summary>
    /// Writes every column of a row from its entry. It throws for a row without an entry, which is
    /// why callers skip the new-row placeholder. mIsDataProcessing stays set until all cells are
    /// written.
    /// </summary>
    private void InvalidateData(DataGridViewRow row)
    {
      mIsDataProcessing = true;
      DistEntryData entry = row.Tag as DistEntryData;
      if (entry == null)
      {
        throw new InvalidOperationException(NotLocalized.STR_ROW_CONTAINS_NO_DATA);
      }

      InvalidateActionColumn(row);

      // Update the Idx column
      DataGridViewCell cellIdx = row.Cells[(int)ColumnsEntries.colSerial];
      // The serial column shows the entry's position in the model, not the grid row index.
      cellIdx.Value = mData.GetIndexPosition(entry);

      DataGridViewCell cellRep = row.Cells[(int)ColumnsEntries.colExecutions];
      // Executions can be edited only for frame disturbances. Any other kind gets a greyed,
      // read-only, empty executions cell.
      if (entry.IsFrameDisturbance())
      {
        DistDataFrame distFrame = entry.DisturbanceData as DistDataFrame;
        if (distFrame != null)
        {
          cellRep.ReadOnly = false;
          cellRep.Value = distFrame.Executions.ToString(DisturbanceBlockComponent.Culture);
        }
      }
      else
      {
        cellRep.Style.BackColor = System.Drawing.SystemColors.ControlLight;
        cellRep.ReadOnly = true;
        cellRep.Value = "";
      }

      DataGridViewCell cellType = row.Cells[(int)ColumnsEntries.colDistType];
      cellType.Value = entry.GetTypeAsStr();

      DataGridViewCell cellDistByte = row.Cells[(int)ColumnsEntries.colDistByte];
      // Non-frame disturbances have no byte to pick. The cell is greyed and read-only, and
      // DisplayStyle Nothing hides the drop-down button.
      if (!entry.IsFrameDisturbance())
      {
        cellDistByte.Style.BackColor = System.Drawing.SystemColors.ControlLight;
        cellDistByte.ReadOnly = true;

        DataGridViewComboBoxCell cell = cellDistByte as DataGridViewComboBoxCell;
        cell.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
      }

      DataGridViewCell cellDistAfterHeader = row.Cells[(int)ColumnsEntries.colDistAfterHeader];
      // Only frame disturbances show a trigger frame. All other kinds get an empty, greyed,
      // read-only cell with no drop-down button.
      if (entry.IsFrameDisturbance())
      {
        cellDistAfterHeader.Value = entry.GetDistAfterHeaderAsStr();

        // Header disturbances show the trigger frame but the user cannot change it.
        if (entry.DistType == DistEntryType.HeaderDisturbance)
        {
          cellDistAfterHeader.Style.BackColor = System.Drawing.SystemColors.ControlLight;
          cellDistAfterHeader.ReadOnly = true;

          DataGridViewComboBoxCell cell = cellDistAfterHeader as DataGridViewComboBoxCell;
          cell.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
        }
      }
      else
      {
        cellDistAfterHeader.Value = "";
        cellDistAfterHeader.Style.BackColor = System.Drawing.SystemColors.ControlLight;
        cellDistAfterHeader.ReadOnly = true;

        DataGridViewComboBoxCell cell = cellDistAfterHeader as DataGridViewComboBoxCell;
        cell.DisplayStyle = DataGridViewComboBoxDisplayStyle.Nothing;
      }

      DataGridViewCell cellDistLevel = row.Cells[(int)ColumnsEntries.colDistLevel];
      cellDistLevel.Value = entry.GetLevelAsStr();

      DataGridViewCell cellDistLen = row.Cells[(int)ColumnsEntries.colDistLen];
      cellDistLen.Value = entry.GetBitsCountAsStr();

      DataGridViewCell cellChannel = row.Cells[(int)ColumnsEntries.colChannel];
      cellChannel.Value = mMainForm.HostDistData.AppData.GetChannelAsStr(entry.ChannelIndex);

      // Update entire row style
      InvalidateRow(row.Index);

      // The flag is cleared before the main form is notified, so edits started from that
      // notification are treated as user edits again.
      mIsDataProcessing = false;

      // Update the content of all disturbances and the current RT action,
      // if the edited disturbance was active or if disturbances with
      // relations were modified.
      if (CurrentRow == row)
      {
        mMainForm.OnActiveEntryChanged();
      }
    }

    /// <summary>
    /// Throws if the row has no entry or its action cell is not a DataGridViewDisableButtonCell.
    /// Otherwise it writes the button caption, enabled state and tooltip from the entry.
    /// </summary>
    private void InvalidateActionColumn(DataGridViewRow row)
    {
      DistEntryData entry = row.Tag as DistEntryData;
      if (entry == null)
      {
        throw new InvalidOperationException(NotLocalized.STR_ROW_CONTAINS_NO_DATA);
      }

      // The action cell must be a DataGridViewDisableButtonCell; its text, enabled state and
      // tooltip all come from the entry.
      DataGridViewDisableButtonCell cellAction = row.Cells[(int)ColumnsEntries.colAction] as DataGridViewDisableButtonCell;
      if (cellAction == null)
      {
        throw new InvalidOperationException("Substituted DataGridViewDisableButtonCell expected");
      }

      cellAction.Value = entry.GetCurrentActionAsText();

      string disableReason = "";
      // IsActionEnabled gives the reason through its out parameter, and that reason becomes the
      // button's tooltip.
      cellAction.Enabled = entry.IsActionEnabled(out disableReason);
      cellAction.ToolTipText = disableReason;
      InvalidateCell(cellAction);
    }

    // The action button is changed, when the state of the RT action changes.
    // Hence use this method to update the action button cells from the model in one go
    // instead of invoking it from all places where thoses states may change.
    internal void InvalidateActionColumn()
    {
      foreach (DataGridViewRow row in this.Rows)
      {
        if (!row.IsNewRow)
        {
          InvalidateActionColumn(row);
        }
      }
    }

    /// <summary>
    /// Entries are grouped by channel, so each channel without hardware disturbance support writes
    /// one warning, however many entries use it. Channels unknown to AppData are skipped.
    /// </summary>
    internal void PrintWriteMessageOnUnsupportedHardware()
    {
      IEnumerable<IGrouping<int, DistEntryData>> groupedEntries =
        from DataGridViewRow r in this.Rows
        where r.Tag is DistEntryData
        select r.Tag as DistEntryData into e
        group e by e.ChannelIndex;
      foreach (IGrouping<int, DistEntryData> channelEntries in groupedEntries)
      {
        ChannelData chData = mData.AppData.GetChannelData(channelEntries.Key);
        if (null != chData && !chData.IsDisturbanceSupportedByHardware)
        {
          mData.AppData.AppObject.WriteWindow.Write(
                                  Vector.CANalyzer.IWriteWindow.EDisplayVerboseLevel.verboseLevelHigh,
                                  Vector.CANalyzer.IWriteWindow.ESink.eToString,
                                  Vector.CANalyzer.IWriteWindow.ESeverity.eExclamantion,
                                  Strings.STR_WRITE_UNSUPPORTED_HARDWARE,
                                  mMainForm.GetControlInstanceTitle(),
                                  channelEntries.Key);
        }
      }
    }

    /// <summary>
    /// Rebuilds the byte list from the byte types the entry supports, then selects the entry's
    /// current byte. The value is cleared before the items, so the cell never holds a value that is
    /// missing from its list.
    /// </summary>
    private void FillDistByteComboBox(DataGridViewComboBoxCell distByteCell, DistEntryData entry)
    {
      if (distByteCell == null || entry == null)
      {
        return;
      }

      bool bOldIsDataProcessing = mIsDataProcessing;
      mIsDataProcessing = true;

      distByteCell.Value = "";
      distByteCell.Items.Clear();
      List<DistByteType> lSupportedByteTypes = entry.GetSupportedByteTypes();

      for (int i = 0; i < lSupportedByteTypes.Count; i++)
      {
        string strDistByteType = entry.GetDistByteTypeAsString(lSupportedByteTypes[i]);
        distByteCell.Items.Add(strDistByteType);
      }

      distByteCell.Value = entry.GetDistByteAsStr();
      mIsDataProcessing = bOldIsDataProcessing;
    }

    /// <summary>
    /// Rebuilds the trigger-frame list for the entry's channel and selects the entry's current
    /// frame. mIsDataProcessing is saved and restored, so these writes are not applied back to the
    /// entry.
    /// </summary>
    private void FillDistAfterHeaderComboBox(DataGridViewComboBoxCell distAfterHeaderCell, DistEntryData entry)
    {
      if (distAfterHeaderCell == null || entry == null)
      {
        return;
      }

      bool bOldIsDataProcessing = mIsDataProcessing;
      mIsDataProcessing = true;

      distAfterHeaderCell.Value = "";
      distAfterHeaderCell.Items.Clear();
      // ChannelIndex is one-based while the Channels list is zero-based, so channel 1 reads
      // Channels[0].
      int channelIdx = entry.ChannelIndex - 1;
      ApplicationData appData = mMainForm.HostDistData.AppData;
      String defaultString = null;

      if (entry.DistType == DistEntryType.HeaderDisturbance)
      {
        // Only header disturbances offer the "any" choice for the trigger frame.
        distAfterHeaderCell.Items.Add(entry.DistBlockHost.AnyString);
      }

      if (mMainForm.HostDistData.AppData.Channels.Count > channelIdx)
      {
        ChannelData channelData = mMainForm.HostDistData.AppData.Channels[channelIdx];
        if (null != channelData.LINBus)
        {
          List<Vector.COMdbLib.ILINFrame> frames = new List<Vector.COMdbLib.ILINFrame>(channelData.LINBus.LINFrames);
          frames.Sort(mFrameNameComparer);
          foreach (Vector.COMdbLib.ILINFrame frame in frames)
          {
            // Frames with ID 255 or higher are left out of the list. A DistAfterId of 255 is shown
            // through the None or Any text below.
            if (frame.ID < 255u)
            {
              string frameText = appData.GetDistAfterHeaderAsStr(frame.Name, frame.ID, entry.DistType);
              distAfterHeaderCell.Items.Add(frameText);
              if (frame.ID == entry.DistAfterId)
              {
                defaultString = frameText;
              }
            }
          }
        }
      }

      // A response disturbance shows the None text for ID 255; other types show the Any text.
      if (255 == entry.DistAfterId)
      {
        defaultString = entry.DistType == DistEntryType.ResponseDisturbance ? entry.DistBlockHost.NoneString : entry.DistBlockHost.AnyString;
      }

      // If the current ID matches no listed frame, its text is built from the frame name stored in
      // the entry and inserted at the top. That keeps the current selection valid and visible.
      if (defaultString == null)
      {
        defaultString = appData.GetDistAfterHeaderAsStr(entry.DistAfterIdFrameName, (uint)entry.DistAfterId, entry.DistType);
        distAfterHeaderCell.Items.Insert(0, defaultString);
      }

      // Bus disturbances get no value here; InvalidateData leaves their cell empty and read-only.
      if (entry.DistType != DistEntryType.BusDisturbance)
      {
        distAfterHeaderCell.Value = defaultString;
      }

      mIsDataProcessing = bOldIsDataProcessing;
    }

    /// <summary>
    /// Lists every known channel. A channel index unknown to AppData is appended as well, so the
    /// cell's value always appears in its Items.
    /// </summary>
    private void FillChannelsComboBox(DataGridViewComboBoxCell channelCell, int currentChannelIndex)
    {
      if (channelCell == null)
      {
        return;
      }

      bool bOldIsDataProcessing = mIsDataProcessing;
      mIsDataProcessing = true;

      channelCell.Value = "";
      channelCell.Items.Clear();

      foreach (ChannelData chlData in mMainForm.HostDistData.AppData.Channels)
      {
        channelCell.Items.Add(mMainForm.HostDistData.AppData.GetChannelAsStr(chlData.Index));
      }

      if (mMainForm.HostDistData.AppData.GetChannelData(currentChannelIndex) == null)
      {
        channelCell.Items.Add(mMainForm.HostDistData.AppData.GetChannelAsStr(currentChannelIndex));
      }

      channelCell.Value = mMainForm.HostDistData.AppData.GetChannelAsStr(currentChannelIndex);
      mIsDataProcessing = bOldIsDataProcessing;
    }

    /// <summary>
    /// Starts the entry's real-time action. Rows without an entry and a grid without a model are
    /// ignored.
    /// </summary>
    private void PerformAction(DataGridViewRow row)
    {
      if (row == null || mData == null)
      {
        return;
      }

      DistEntryData entry = row.Tag as DistEntryData;
      if (entry == null)
      {
        return;
      }
      entry.PerformRTAction();
    }

    /// <summary>
    /// Disposes the designer container before the base grid is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// Only creates the designer container; columns and styles are not set up here.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
    }
  }
}
