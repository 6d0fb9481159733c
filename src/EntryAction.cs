using System.Windows.Forms;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Actions triggered by double-clicking entry rows ("Activate"/"Deactivate" disturbance entry)
    /// </summary>
    internal enum EntryAction { InvalidAction, Activate, Deactivate };
}
