using System;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    #region Disturbance entries data

    /// <summary>
    /// Common data of a single disturbance entry (not specialized to a dedicated disturbance listed within the specified entry)
    /// </summary>
    internal interface DistData
    {
        /// <summary>
        /// Which of the three entry kinds this data belongs to; it cannot be changed through this
        /// interface.
        /// </summary>
        DistEntryType DisturbanceType
        { get; }

        /// <summary>
        /// Gives the data the block and entry that own it, so later calls can reach the host
        /// objects.
        /// </summary>
        void SetHostReferences(DisturbanceBlockData HostDistBlock, DistEntryData hostEntry);
        /// <summary>
        /// Resolves the entry's symbolic data; ResetSymbolicData is its counterpart for clearing
        /// that data again.
        /// </summary>
        void ResolveSymbolically();
        void ResetSymbolicData();
        /// <summary>
        /// Starts the configured disturbance at runtime; StopRTAction is the matching call to end
        /// it.
        /// </summary>
        void PerformRTAction();
        void StopRTAction();

        /// <summary>
        /// Returns the textual description of the disturbed bits (might include "manual" string, see StartBit(ish) description).
        /// </summary>
        /// <returns></returns>
        string GetTextualDescription();

        /// <summary>
        /// None is the first DistLevelType member, so an uninitialised level field reads as None,
        /// not as a disturbance.
        /// </summary>
        DistLevelType GetLevelType();
        /// <summary>
        /// Counts the disturbed bits of the whole entry, unlike the per-array count in IBitsArray.
        /// </summary>
        int GetDisturbedBitsCount();
    }

    /// <summary>
    /// Disturbance of bus signals (e.g. checksum)?
    /// </summary>
    internal enum DistEntryType { HeaderDisturbance, ResponseDisturbance, BusDisturbance };

    /// <summary>
    /// Level of disturbed bits (implicitly indicates, whether to set recessive or dominant level (e.g. to generate checksum errors))
    /// </summary>
    internal enum DistLevelType { None, Recessive, Dominant, RecessiveAndDominant };

    #endregion

    #region Bit states and arrays

    /// <summary>
    /// Interface for bit arrays that are contained in the disturbance data byte configuration
    /// </summary>
    internal interface IBitsArray: ICloneable
    {
        /// <summary>
        /// Disturbance states of seven bits (if only the Startbit is to be disturbed, the next bit array must be used)
        /// </summary>
        BitState[] BitStates { get; }

        /// <summary>
        /// Additional Startbit disturbance configuration (value must not be ORed with the bit states required for the data bits)
        /// </summary>
        int[] BitValues { get; }

        /// <summary>
        /// Currently only bit arrays with "7 bits data + 1 bit interbyte space" are supported -
        /// NormalDataByte = BitArray consists of seven data bits plus one interbyte space
        /// InterByteSpace = BitArray only references to the available interbyte space (only Startbit disturbance!)
        /// (Attention: InterByteSpace-settings are currently included in all DisturbByte-settings - but NormalDataByte-settings do _not_ include
        /// the StartBit (Thats a little ununiform, but it is relatively easy to explain)
        /// </summary>
        BitsArrayType ByteType { get; }

        /// <summary>
        /// Returns the bit title for the specified found bit within the range specified by 'ByteType'
        /// </summary>
        /// <param name="index">Index of bit between 0..7</param>
        /// <returns></returns>
        string GetBitTitle(int index);

        /// <summary>
        /// Returns the bit title tooltip for the specified found bit within the range specified by 'ByteType'
        /// </summary>
        /// <param name="index">Index of bit between 0..7</param>
        /// <returns></returns>
        string GetBitTitleTooltip(int index);

        /// <summary>
        /// Is the specified bit index the data's startbit? (Or is the data's start being disturbed (not BitState.Ignore for startbit or complete space before data)?)
        /// </summary>
        /// <param name="index">Index of bit between 0..7</param>
        /// <returns></returns>
        bool IsDataStartBit(int index);

        /// <summary>
        /// Is the specified bit index the data's stopbit? (Or is the data's end being disturbed (not BitState.Ignore for stopbit or complete space after data)?)
        /// </summary>
        /// <param name="index">Index of bit between 0..7</param>
        /// <returns></returns>
        bool IsDataStopBit(int index);

        /// <summary>
        /// checks whether bit array contains at least one entry for recessive bit disturbance
        /// </summary>
        /// <returns>true if bit states contain at least one entry for recessive bit disturbance</returns>
        bool IsRecessiveDisturbance();

        /// <summary>
        /// Only the interbyte space can be disturbed up to now! Data bits cannot be disturbed ("Startbit", too).
        /// </summary>
        bool IsUndisturbable { get; }

        /// <summary>
        /// checks whether bit array contains at least one entry for dominant bit disturbance
        /// </summary>
        /// <returns>true if bit states contain at least one entry for dominant bit disturbance</returns>
        bool IsDominantDisturbance();

        /// <summary>
        /// Counts the bits of this array whose state is not left unchanged; a fully ignored array
        /// is expected to give zero.
        /// </summary>
        int GetDisturbedBitsCount();
        /// <summary>
        /// A second count kept apart from GetDisturbedBitsCount; callers must not treat the two as
        /// interchangeable.
        /// </summary>
        int GetCompressedDisturbedBitCount();
    }

    #endregion
}
