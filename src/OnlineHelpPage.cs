/*
 * Defines a two-member enumeration whose default, zero value is Main.
 */
namespace Vector.CANoe.LIN.DisturbanceBlock
{
    internal enum OnlineHelpPage { Main, HWrestriction }
}
