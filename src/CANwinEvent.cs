namespace Vector.CANoe.LIN.DisturbanceBlock
{
    #region CANwin event engine arguments

    /// <summary>
    /// Identifies the CANwin event that led to invocation of custom CANwin event handler (DisturbanceBlockData.CanwinEvent)
    /// </summary>
    internal enum CANwinEvent
    { DbChange, GlobalOptionsChange, LinHWChange, ChannelAttachmentChanged, ChannelConfigurationChanged, NetworkNameChanged };

    #endregion
}
