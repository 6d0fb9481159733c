namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Identifies the different columns of disturbance entries dialog (overwritten by .net forms columns indices!)
    /// </summary>
    internal enum ColumnsEntries { colSerial, colAction, colExecutions, colDistType, colDistByte, colDistAfterHeader, colDistLevel, colDistLen, colChannel };
}
