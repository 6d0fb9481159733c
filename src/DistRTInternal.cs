namespace Vector.CANoe.LIN.DisturbanceBlock
{
}
