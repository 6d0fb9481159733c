/*
 * Provides a DataGridView button cell with an Enabled flag. While the flag is set, the cell paints
 * as a normal button. While it is clear, the cell paints its own background, border, inactive
 * button face and grey text. Clone copies the flag, so cells that the grid copies from a template
 * keep their state.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Button cell that can be disabled: it is then drawn greyed, and EntriesGrid ignores its clicks.
    /// </summary>
    internal class DataGridViewDisableButtonCell : DataGridViewButtonCell
    {
        private bool mEnabled = true;

        /// <summary>
        /// Changing the flag does not repaint the cell, so the caller must invalidate the cell or
        /// its column to show the new look.
        /// </summary>
        public bool Enabled
        {
            get { return mEnabled; }
            set { mEnabled = value; }
        }

        /// <summary>
        /// base.Clone creates a cell of this type but does not copy this subclass's field, so the
        /// flag is copied here; without it, every cloned cell would be enabled.
        /// </summary>
        public override object Clone()
        {
            DataGridViewDisableButtonCell cell = (DataGridViewDisableButtonCell)base.Clone();
            cell.Enabled = mEnabled;
            return cell;
        }

        protected override void Paint(Graphics graphics, Rectangle clipBounds, Rectangle cellBounds, int rowIndex,
            DataGridViewElementStates elementState, object value, object formattedValue, string errorText,
            DataGridViewCellStyle cellStyle, DataGridViewAdvancedBorderStyle advancedBorderStyle, DataGridViewPaintParts paintParts)
        {
            if (mEnabled)
            {
                base.Paint(graphics, clipBounds, cellBounds, rowIndex, elementState, value, formattedValue, errorText,
                    cellStyle, advancedBorderStyle, paintParts);
                return;
            }

            // The disabled look is drawn entirely here instead of by base.Paint, which has no
            // disabled state for button cells.
            using (SolidBrush background = new SolidBrush(cellStyle.BackColor))
            {
                graphics.FillRectangle(background, cellBounds);
            }
            PaintBorder(graphics, clipBounds, cellBounds, cellStyle, advancedBorderStyle);

            // The button fills the cell minus its borders; for example, a 100x22 cell with a
            // 1-pixel right and bottom border gives a 99x21 button area.
            Rectangle buttonArea = cellBounds;
            Rectangle borderWidths = BorderWidths(advancedBorderStyle);
            buttonArea.X += borderWidths.X;
            buttonArea.Y += borderWidths.Y;
            buttonArea.Width -= borderWidths.X + borderWidths.Width;
            buttonArea.Height -= borderWidths.Y + borderWidths.Height;
            ControlPaint.DrawButton(graphics, buttonArea, ButtonState.Inactive);
            TextRenderer.DrawText(graphics, formattedValue as string, cellStyle.Font, buttonArea, SystemColors.GrayText);
        }
    }
}
