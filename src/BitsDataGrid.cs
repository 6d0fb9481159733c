using System;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "Vector.CANoe.LIN.DisturbanceBlock.BitsDataGrid", Justification = "Existing namespace shall not be changed.")]

    // Derived from DataGridView
    // Contains bits (displayed as an array) used to build UART-Byte or LIN Breakfield
    internal class BitsDataGrid : DataGridView
    {
        #region MemberVariables
        // In some versions (without doAutomation), configuration is not possible, tab is disabled
        bool mIsNoConfigurationAllowed = false;

        // Context menu for disturbances
        private ContextMenuStrip mBitsContextMenuStrip = null;
        #endregion // MemberVariables

        /// <summary>
        /// Constructor
        /// </summary>
        public BitsDataGrid()
        {
            this.InitializeComponent();

            // Preparation of context menu
            mBitsContextMenuStrip = new ContextMenuStrip(this.components);
            mBitsContextMenuStrip.Items.Add(Strings.STR_SET_DOMINANT);
            mBitsContextMenuStrip.Items.Add(Strings.STR_SET_RECESSIVE);
            mBitsContextMenuStrip.Items.Add(Strings.STR_SET_NO_DISTURBANCE);

            // Item indexes 0, 1 and 2 are used throughout for dominant, recessive and no
            // disturbance, so this order of the Add calls must be kept.
            if (mBitsContextMenuStrip.Items.Count == 3)
            {
                mBitsContextMenuStrip.Items[0].Click += new System.EventHandler(this.BitsDataGridView_Click_Dominant);
                mBitsContextMenuStrip.Items[1].Click += new System.EventHandler(this.BitsDataGridView_Click_Recessive);
                mBitsContextMenuStrip.Items[2].Click += new System.EventHandler(this.BitsDataGridView_Click_No_Disturbance);
                mBitsContextMenuStrip.Items[0].Image = DistResources.set_dominant_icon;
                mBitsContextMenuStrip.Items[1].Image = DistResources.set_recessive_icon;
                mBitsContextMenuStrip.Items[2].Image = DistResources.delete_icon;
            }
        }

        /// <summary>
        /// Restrict tab for error disturbances for some versions
        /// Activation/Deactivation has to be done afterwards
        /// </summary>
        public void RestrictForLimitedVersions()
        {
            // Both the left-click toggle and the context menu are blocked after this call. There
            // is no method that clears the flag again.
            mIsNoConfigurationAllowed = true;
            mBitsContextMenuStrip.Enabled = false;
        }

        #region DisturbanceHandling
        /// <summary>
        /// Dominant context menu item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BitsDataGridView_Click_Dominant(Object sender, EventArgs e)
        {
            SetDisturbance(BitState.MakeDominant);
        }
        /// <summary>
        /// Recessive context menu item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BitsDataGridView_Click_Recessive(Object sender, EventArgs e)
        {
            SetDisturbance(BitState.MakeRecissive);

        }
        /// <summary>
        /// No Disturbance context menu item
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BitsDataGridView_Click_No_Disturbance(Object sender, EventArgs e)
        {
            SetDisturbance(BitState.Ignore);
        }

        /// <summary>
        /// Toggle disturbance by pressing left mouse button inside the grid
        /// </summary>
        /// <param name="columnIndex"></param>
        /// <param name="rowIndex"></param>
        internal void ToggleDisturbance(int columnIndex, int rowIndex)
        {
            IBitsArray bitsArray = this.Tag as IBitsArray;

            // get values and validate touched bit offset
            if (mIsNoConfigurationAllowed || bitsArray == null || bitsArray.IsUndisturbable || rowIndex != 0 || columnIndex < 0 || columnIndex >= bitsArray.BitStates.Length || columnIndex >= bitsArray.BitValues.Length)
            {
                return; // Nothing to do
            }

            // Column 0 has no transmitted value to invert here, so it toggles only between Ignore
            // and MakeDominant, and only when it is not the data start bit.
            if (columnIndex == 0)
            {
                if (bitsArray.IsDataStartBit(columnIndex) == false)
                {
                    // Toggle current bit
                    bitsArray.BitStates[columnIndex] = (bitsArray.BitStates[columnIndex] == BitState.Ignore) ? BitState.MakeDominant : BitState.Ignore;
                }
            }
            else // all other bits
            {
                // Stop bits and InterByte fields may only be forced dominant, matching the context
                // menu, which hides the recessive item for them.
                if (bitsArray.IsDataStopBit(columnIndex) == false && !(bitsArray is InterByte))
                {
                    // A clear bit (value 0) can only be disturbed upward, so it gets
                    // MakeRecissive; a set bit gets MakeDominant. A second click always returns
                    // the bit to Ignore.
                    BitState invertedState = (bitsArray.BitValues[columnIndex] == 0) ? BitState.MakeRecissive : BitState.MakeDominant;
                    // Toggle current bit
                    bitsArray.BitStates[columnIndex] = (bitsArray.BitStates[columnIndex] == BitState.Ignore) ? invertedState : BitState.Ignore;
                }
                else
                {
                    // Toggle current bit
                    bitsArray.BitStates[columnIndex] = (bitsArray.BitStates[columnIndex] == BitState.Ignore) ? BitState.MakeDominant : BitState.Ignore;
                }
            }

            // Update tree
            this.UpdateChangedDisturbance();
        }

        private void SetDisturbance(BitState bs)
        {
            // Menu items can fire when the grid is hidden or before any right-click stored a cell,
            // so those cases are ignored instead of writing to a stale cell.
            if (this.Visible == false || mBitsContextMenuStrip == null || mBitsContextMenuStrip.Tag == null)
            {
                return; // Out of context menu/disturbance block, could be used for other context menus
            }

            IBitsArray bitsArray = this.Tag as IBitsArray;
            // The row index is not checked against the row count here; it came from a click on row
            // 0 in OnCellMouseClick.
            DataGridViewCellMouseEventArgs e = mBitsContextMenuStrip.Tag as DataGridViewCellMouseEventArgs;

            // get values
            if (bitsArray == null || e == null || e.RowIndex < 0 || e.ColumnIndex < 0)
            {
                return;
            }
            // The data start bit is never disturbed; OnCellMouseClick and ToggleDisturbance apply
            // the same rule.
            if (bitsArray.IsDataStartBit(e.ColumnIndex))
            {
                return;
            }

            // shortcut to the datagrid view text box as the sender could be different
            // when mouse is over two separate elements
            DataGridViewTextBoxCell bitCell = this.Rows[e.RowIndex].Cells[e.ColumnIndex] as DataGridViewTextBoxCell;
            if (bitCell != null)
            {
                // we update the UI through the binding and automatically these.Tags[i] item will be updated

                bitsArray.BitStates[bitCell.ColumnIndex] = bs;

                // Update tree
                this.UpdateChangedDisturbance();
            }
        }
        #endregion // DisturbanceHandling

        #region DataGridViewOverrides

        /// <summary>
        /// Event arguments which transferred to event handler.
        /// </summary>
        internal class ChangedDisturbanceEventArgs : EventArgs
        {
            /// <summary>
            /// Constructor of the class.
            /// </summary>
            public ChangedDisturbanceEventArgs()
            {
            }

        }

        /// <summary>
        /// Delegate to define the update error distubance event handler
        /// </summary>
        /// <param name="sender">The sender of the event</param>
        /// <param name="cd">Event arguments</param>
        internal delegate void UpdateDisturbanceEventHandler(object sender, ChangedDisturbanceEventArgs cd);


        /// <summary>
        /// Event for an error disturbance changed
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Event subscription in designer class.")]
        internal event UpdateDisturbanceEventHandler UpdateDisturbance;

        /// <summary>
        /// Update method which raises a event
        /// </summary>
        public void UpdateChangedDisturbance()
        {
            // Without subscribers nothing is raised; the event arguments carry no data, so
            // listeners must read the grid's Tag to learn what changed.
            if (this.UpdateDisturbance != null)
            {
               this.UpdateDisturbance(this, new ChangedDisturbanceEventArgs());
            }
        }

        /// <summary>
        /// Overwriting OnCellMouseClick
        /// </summary>
        /// <param name="e"></param>
        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode", Justification = "Overridden method called internally.")]
        protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
        {
            // The base handler runs first, so CellMouseClick subscribers are notified before the
            // menu appears.
            base.OnCellMouseClick(e);

            if ((e.Button == MouseButtons.Right) && (e.RowIndex == 0))
            {
                IBitsArray bitsArray = this.Tag as IBitsArray;
                if ((bitsArray == null) || (e.ColumnIndex < 0))
                {
                    return;
                }
                if (bitsArray.IsDataStartBit(e.ColumnIndex))
                {
                    return;
                }
                // Undisturbable arrays show no menu at all.
                if (bitsArray.IsUndisturbable)
                {
                    return; // Optimization phase no error routins
                }

                // The click arguments are parked on the menu's Tag so SetDisturbance can find the
                // target cell when a menu item is clicked later; SetDisturbance returns early
                // while this Tag is null.
                this.mBitsContextMenuStrip.Tag = e;

                // All three items are re-enabled first because the menu is shared between clicks,
                // and a previous cell may have left any of them disabled.
                this.mBitsContextMenuStrip.Items[0].Enabled = true;
                this.mBitsContextMenuStrip.Items[1].Enabled = true;
                this.mBitsContextMenuStrip.Items[2].Enabled = true;
                // The item matching the bit's current state is disabled, so only a real change can
                // be chosen. A state outside these three cases leaves all items enabled.
                switch (bitsArray.BitStates[e.ColumnIndex])
                {
                    case BitState.MakeDominant:
                        this.mBitsContextMenuStrip.Items[0].Enabled = false;
                        break;
                    case BitState.MakeRecissive:
                        this.mBitsContextMenuStrip.Items[1].Enabled = false;
                        break;
                    case BitState.Ignore:
                        this.mBitsContextMenuStrip.Items[2].Enabled = false;
                        break;
                }

                // Visibility is restored on every opening because the previous cell may have been
                // a stop bit or an InterByte that hid it.
                this.mBitsContextMenuStrip.Items[1].Visible = true;
                // Stop bits and InterByte fields only allow dominant, so the recessive item is
                // both disabled and hidden.
                if (bitsArray.IsDataStopBit(e.ColumnIndex) || (bitsArray is InterByte))
                {
                    // recessive not allowed
                    this.mBitsContextMenuStrip.Items[1].Enabled = false;
                    this.mBitsContextMenuStrip.Items[1].Visible = false;
                }

                // The menu is placed at the current cursor position in client coordinates, not at
                // the cell origin from the event.
                this.mBitsContextMenuStrip.Show(this, this.PointToClient(Control.MousePosition));
            }
        }

        #endregion // DataGridViewOverrides

        #region Dispose
        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion // Dispose

        #region DesignerGenerated

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion // DesignerGenerated
    }
}
