/*
 * Sorts LIN frames by their name, case-sensitively, using the thread culture captured once when
 * the type initializes.
 */
using System;
using System.Collections.Generic;
using Vector.COMdbLib;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    internal class FrameNameComparer : IComparer<ILINFrame>
    {
        private static StringComparer comparer =
            StringComparer.Create(System.Threading.Thread.CurrentThread.CurrentCulture, false);

        #region IComparer<ILINFrame> Members

        public int Compare(ILINFrame x, ILINFrame y)
        {
            // Both frames are cast to IStructDef for their Name, so a frame lacking that interface
            // throws InvalidCastException.
            return comparer.Compare(((IStructDef)x).Name, ((IStructDef)y).Name);
        }

        #endregion
    }
}
