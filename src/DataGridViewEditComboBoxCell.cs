using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <remarks>
    /// This column is used to show autocompleted values.
    /// </remarks>
    internal sealed class DataGridViewEditComboBoxCellColumn : DataGridViewComboBoxColumn
    {
        public DataGridViewEditComboBoxCellColumn()
        {
            // Every row cell is cloned from this template, so each cell in the column gets the
            // editable drop-down behaviour.
            DataGridViewEditComboBoxCell ecbx = new DataGridViewEditComboBoxCell();
            CellTemplate = ecbx;
        }
    }

    /// <remarks>
    /// This type enables an opened DropDown Combobox to stay in edit mode when the
    /// user starts typing.
    /// </remarks>
    internal class DataGridViewEditComboBoxCell : DataGridViewComboBoxCell
    {
        /// <summary>
        /// This member overrides InitializeEditingControl. 
        /// 
        /// Initializes the DropDownStyle of the ComboBox, consequently allowing
        /// the user to append input string.
        /// </summary>
        public override void InitializeEditingControl
            (
            int rowIndex,
            object initialFormattedValue,
            DataGridViewCellStyle dataGridViewCellStyle
            )
        {
            // The base call creates and fills the editing ComboBox, so the style must be changed
            // after it.
            base.InitializeEditingControl(rowIndex, initialFormattedValue,
                dataGridViewCellStyle);
            ComboBox comboBox = DataGridView.EditingControl as ComboBox;

            if (comboBox != null)
            {
                // DropDown style lets the user type text that is not in the item list.
                comboBox.DropDownStyle = ComboBoxStyle.DropDown;
            }
            comboBox.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        }

        /// <summary>
        /// Allows to set the cursor to select mode, when user appends input 
        /// string. Ensures that autocompleted text is highlighted.
        /// </summary>
        internal void SelectAll()
        {
            ComboBox comboBox = DataGridView.EditingControl as ComboBox;

            if (comboBox != null)
            {
                comboBox.SelectAll();
            }
        }

        /// <summary>
        /// Shifts the cursor left or right and subsequently sets the selection
        /// length to 0.
        /// </summary>
        /// <param name="requestedKey">The key that was hit</param>
        internal void MoveCursor(Keys requestedKey)
        {
            ComboBox comboBox = DataGridView.EditingControl as ComboBox;

            if (comboBox == null) return;

            // Only Left and Right move the cursor; any other key leaves it unchanged.
            if (Keys.Left == requestedKey)
            {
                // At position 0 the cursor stays put, so SelectionStart never goes negative.
                if (0 < comboBox.SelectionStart)
                {
                    // Moves the cursor one character left; for example, 3 becomes 2.
                    comboBox.SelectionStart = --comboBox.SelectionStart;
                    // A zero length clears any highlighted autocompleted text, leaving a plain
                    // cursor.
                    comboBox.SelectionLength = 0;
                }
            }
            else if (Keys.Right == requestedKey)
            {
                // The cursor may sit after the last character, so it stops at Text.Length and
                // never goes past it.
                if (comboBox.SelectionStart < comboBox.Text.Length)
                {
                    comboBox.SelectionStart = ++comboBox.SelectionStart;
                    comboBox.SelectionLength = 0;
                }
            }
        }
    }
}
