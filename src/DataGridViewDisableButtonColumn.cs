using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Use this column type to host controlled Buttons
    /// </summary>
    internal sealed class DataGridViewDisableButtonColumn : DataGridViewButtonColumn
    {
        public DataGridViewDisableButtonColumn()
        {
            // Every button cell in this column is cloned from this template.
            DataGridViewDisableButtonCell button =
                new DataGridViewDisableButtonCell();
            CellTemplate = button;
        }
    }
}
