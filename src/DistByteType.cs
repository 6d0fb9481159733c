namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Identifies the different types of disturbance bits (indicates whether bit array refers to data byte or space)
    /// </summary>
    internal enum DistByteType
    {
        /// <summary>
        /// Members follow the frame's bus order, each byte followed by its space; inserting one
        /// shifts all later numeric values.
        /// </summary>
        Sync,
        InterbyteHeader,
        PID,
        D1,
        InterbyteD1D2,
        D2,
        InterbyteD2D3,
        D3,
        InterbyteD3D4,
        D4,
        InterbyteD4D5,
        D5,
        InterbyteD5D6,
        D6,
        InterbyteD6D7,
        D7,
        InterbyteD7D8,
        D8,
        InterbyteD8CS,
        CS,
        Unused
    }    
}
