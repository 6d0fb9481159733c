using System;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Type of the bit array (data byte or interbyte space)
    /// </summary>
    internal enum BitsArrayType { NormalDataByte, InterByteSpace };

    /// <summary>
    /// Describes the disturbance type of a single bit
    /// </summary>
    internal enum BitState { Ignore, MakeDominant, MakeRecissive };

}
