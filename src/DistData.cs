/*
 * Models LIN disturbance settings: a 10-position data byte (start bit, eight data bits, stop bit),
 * a 15-position inter-byte space, and a bus or response disturbance that drives a runtime
 * transmitter. Each bit array pairs a per-position disturbance state with a per-position bit
 * value. NormalByte converts between a byte value and positions 1 to 8, lowest bit first, and can
 * compute the byte as it looks after its disturbances are applied. DistDataBus reads its channel
 * and frame ID from a host entry; PerformRTAction stores them so that a later StopRTAction undoes
 * the same kind of disturbance. All three types save their fields through ISerializable and read
 * them back only when the stream version is at least 1.0.0.
 */
using System;
using Vector.CANalyzer.Serialization;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Position 0 is the start bit (value 0), positions 1 to 8 carry the data bits lowest first,
    /// and position 9 is the stop bit (value 1).
    /// </summary>
    [Serializable]
    [Versionable(1, 0, 0)]
    class NormalByte : IBitsArray, System.ICloneable, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// One state per position; Ignore means the position is left undisturbed. The getter
        /// returns the array itself, so callers can change entries in place.
        /// </summary>
        private BitState[] mBitStates;
        public BitState[] BitStates
        {
            get { return mBitStates; }
        }
        /// <summary>
        /// Holds 0 or 1 per position; the default constructor leaves the data positions at -1 until
        /// a value is set. Like BitStates, the getter exposes the live array.
        /// </summary>
        private int[] mBitValues;
        public int[] BitValues
        {
            get { return mBitValues; }
        }

        private bool mIsUndisturbable;
        public bool IsUndisturbable
        {
            get { return mIsUndisturbable; }
            set { mIsUndisturbable = value; }
        }

        #region IBitsArray Members

        public BitsArrayType ByteType
        {
            get { return BitsArrayType.NormalDataByte; }
        }

        #endregion

        /// <summary>
        /// Data positions start at -1, which GetDataByteValue reads as 0 until SetDataByteValue
        /// fills them in.
        /// </summary>
        public NormalByte()
        {
            mBitStates = new BitState[10];
            mBitValues = new int[10];
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
            {
                mBitStates[lIndex] = BitState.Ignore;
                mBitValues[lIndex] = -1;
            }
            mBitValues[0] = 0;	                // Startbit in Byte...
            mBitValues[mBitValues.Length - 1] = 1;	// Stopbit in Byte...
        }

        /// <summary>
        /// Copies element by element into new arrays, so the copy and nb do not share arrays; nb
        /// must have at least 10 entries in each array.
        /// </summary>
        public NormalByte(NormalByte nb)
        {
            mBitStates = new BitState[10];
            mBitValues = new int[10];
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
            {
                mBitStates[lIndex] = nb.BitStates[lIndex];
                mBitValues[lIndex] = nb.BitValues[lIndex];
            }
            mBitValues[0] = nb.BitValues[0];	                    // Startbit in Byte...
            mBitValues[mBitValues.Length - 1] = nb.BitValues[9];	// Stopbit in Byte...
            mIsUndisturbable = nb.mIsUndisturbable;
        }

        #region ICloneable Members

        public object Clone()
        {
            return new NormalByte(this);
        }

        #endregion

        // Construct the 10 bit array from the real bit values
        public NormalByte(int eightBitValue)
        {
            // Positions 1 to 8 take the bits of eightBitValue from the lowest up, for example 0x05
            // gives 1 at positions 1 and 3 and 0 elsewhere; bits above the eighth are dropped.
            // Every state starts as Ignore.
            mBitStates = new BitState[10];
            mBitValues = new int[10];
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
            {
                mBitStates[lIndex] = BitState.Ignore;
                if (0 < lIndex && lIndex < (mBitStates.Length - 1))
                {
                    mBitValues[lIndex] = (eightBitValue & 0x01);    // Get the lowest bit
                    eightBitValue >>= 1;
                }
            }
            mBitValues[0] = 0;	                // Startbit in Byte...
            mBitValues[mBitValues.Length - 1] = 1;	// Stopbit in Byte...
        }

        #region " XmlSerializable "

        /// <summary>
        /// Arrays are taken exactly as stored. If the stream version is below 1.0.0, both arrays
        /// stay null and IsUndisturbable stays false.
        /// </summary>
        public NormalByte(System.Runtime.Serialization.SerializationInfo info,
                 System.Runtime.Serialization.StreamingContext context)
        {
            SerializationVersion streamVersion
                = (SerializationVersion)info.GetValue("SerializationVersion", typeof(SerializationVersion));
            //---------------------
            if (streamVersion.IsGreaterOrEqualTo(1, 0, 0))
            {
                mBitStates = (BitState[])info.GetValue("mBitStates", typeof(BitState[]));
                mBitValues = (int[])info.GetValue("mBitValues", typeof(int[]));
                mIsUndisturbable = info.GetBoolean("mIsUndisturbable");
            }
        }

        /// <summary>
        /// Uses the same three names that the deserialization constructor reads.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("mBitStates", mBitStates);
            info.AddValue("mBitValues", mBitValues);
            info.AddValue("mIsUndisturbable", mIsUndisturbable);
        }
        #endregion "XmlSerializable"

        /// <summary>
        /// Position k supplies bit k-1, and any value other than 1 (including -1) counts as 0; the
        /// disturbance states are ignored. For example, 1 at positions 1 and 3 gives 0x05.
        /// </summary>
        public byte GetDataByteValue()
        {
            byte lRet = 0;
            for (int lIndex = 1; lIndex <= 8; lIndex++)
            {
                lRet |= (byte)((mBitValues[lIndex] == 1 ? 1 : 0) << (lIndex - 1));
            }
            return lRet;
        }

        // Distribute the 8 bit value over the 10 bit array
        public void SetDataByteValue(byte value)
        {
            // Only the data positions change; the start and stop values and all states keep their
            // current contents. For example, 0x80 sets position 8 to 1 and positions 1 to 7 to 0.
            for (int lIndex = 1; lIndex <= 8; lIndex++)
            {
                mBitValues[lIndex] = ((value & (0x01 << (lIndex - 1))) > 0) ? 1 : 0;
            }


        }




        /// <summary>
        /// Each data bit keeps its value when its state is Ignore, becomes 0 for MakeDominant, and
        /// becomes 1 for any other state. For example, values 0x05 with position 1 MakeDominant and
        /// position 2 MakeRecissive give 0x06.
        /// </summary>
        public byte GetDisturbedByteValue()
        {
            byte lRet = 0;
            for (int lIndex = 1; lIndex <= 8; lIndex++)
            {
                int lBit = (mBitValues[lIndex] == 1 ? 1 : 0);
                switch (mBitStates[lIndex])
                {
                    case BitState.Ignore:
                        break;
                    case BitState.MakeDominant:
                        lBit = 0;
                        break;
                    default:
                        lBit = 1;
                        break;
                }
                lRet |= (byte)((lBit == 1 ? 1 : 0) << (lIndex - 1));
            }
            return lRet;
        }

        /// <summary>
        /// True only when the array has exactly 10 entries and the last entry's state is not
        /// Ignore.
        /// </summary>
        public bool IsStopBitDisturbed()
        {
            if (mBitStates.Length == 10)
            {
                if (mBitStates[9] != BitState.Ignore)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Data positions are titled by their own index, 1 to 8, formatted with the component's
        /// culture.
        /// </summary>
        public string GetBitTitle(int index)
        {
            if (index == 0)
                return "Start";
            else if (index == mBitStates.Length - 1)
                return "Stop";
            else
                return index.ToString(DisturbanceBlockComponent.Culture);
        }

        public string GetBitTitleTooltip(int index)
        {
            if (index == 0)
                return "Start Bit";
            else if (index == mBitStates.Length - 1)
                return "Stop Bit";
            else
                return index.ToString(DisturbanceBlockComponent.Culture);
        }

        public bool IsDataStartBit(int index)
        {
            return (index == 0);
        }

        public bool IsDataStopBit(int index)
        {
            return (index == 9);
        }

        /// <summary>
        /// Scans every position, including the start and stop bits.
        /// </summary>
        public bool IsRecessiveDisturbance()
        {
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
                if (mBitStates[lIndex] == BitState.MakeRecissive)
                    return true;

            return false;
        }

        /// <summary>
        /// Scans every position, including the start and stop bits.
        /// </summary>
        public bool IsDominantDisturbance()
        {
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
                if (mBitStates[lIndex] == BitState.MakeDominant)
                    return true;

            return false;
        }

        /// <summary>
        /// The start and stop bits count as well, so the result ranges from 0 to 10.
        /// </summary>
        public int GetDisturbedBitsCount()
        {
            int count = 0;
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
                if (mBitStates[lIndex] != BitState.Ignore)
                    count++;

            return count;
        }

        /// <summary>
        /// Counts runs of adjacent positions that share the same non-Ignore state, starting at
        /// position 1, so the start bit is never counted. For example, states D,D,Ignore,R,R,D at
        /// positions 1 to 6 give 3, and a direct switch from D to R starts a new run.
        /// </summary>
        public int GetCompressedDisturbedBitCount()
        {
            int count = 0;
            BitState lDistBit = BitState.Ignore;

            for (uint lIndex = 1; lIndex < mBitStates.Length; lIndex++)
            {
                if (lDistBit == BitState.Ignore || lDistBit != mBitStates[lIndex])
                {
                    lDistBit = mBitStates[lIndex];
                    if (lDistBit != BitState.Ignore)
                        count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Returns false as soon as two adjacent positions from 1 onward are both disturbed with
        /// different states, so a change of level needs at least one Ignore between the two states.
        /// Adjacent positions with the same state are allowed.
        /// </summary>
        public bool IsOneBitTimePauseBetweenEachDisturbancePosition()
        {
            BitState lDistBit = BitState.Ignore;

            for (uint lIndex = 1; lIndex < mBitStates.Length; lIndex++)
            {
                if (lDistBit != BitState.Ignore)
                    if (mBitStates[lIndex] != BitState.Ignore)
                        if (lDistBit != mBitStates[lIndex])
                            return false;

                lDistBit = mBitStates[lIndex];
            }
            return true;
        }

        /// <summary>
        /// Only the states are cleared; the bit values stay as they are.
        /// </summary>
        public void ResetBitDisturbances()
        {
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
                mBitStates[lIndex] = BitState.Ignore;
        }
    }

    /// <summary>
    /// Fifteen positions are always allocated, and Length says how many of them are in use. Every
    /// value starts at 1.
    /// </summary>
    [Serializable]
    [Versionable(1, 0, 0)]
    class InterByte : IBitsArray, System.ICloneable, System.Runtime.Serialization.ISerializable
    {
        //
        // interbyte spaces always have 15-Bit length
        //
        private BitState[] mBitStates;
        public BitState[] BitStates
        {
            get { return mBitStates; }
        }
        private int[] mBitValues;
        public int[] BitValues
        {
            get { return mBitValues; }
        }

        /// <summary>
        /// The counting methods read positions 0 to Length-1, so Length is expected to be between 0
        /// and 15. The constructor and setter store it without checking.
        /// </summary>
        private int mLength;
        public int Length
        {
            get { return mLength; }
            set { mLength = value; }
        }

        #region IBitsArray Members

        /// <summary>
        /// An inter-byte space can always be disturbed, and there is no setter.
        /// </summary>
        public bool IsUndisturbable
        {
            get { return false; }
        }

        public BitsArrayType ByteType
        {
            get { return BitsArrayType.InterByteSpace; }
        }

        #endregion

        public InterByte(int length)
        {
            mBitStates = new BitState[15];
            mBitValues = new int[15];
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
            {
                mBitStates[lIndex] = BitState.Ignore;
                mBitValues[lIndex] = 1;
            }
            mLength = length;
        }

        public InterByte(InterByte ib)
        {
            mBitStates = new BitState[15];
            mBitValues = new int[15];
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
            {
                mBitStates[lIndex] = ib.BitStates[lIndex];
                mBitValues[lIndex] = ib.BitValues[lIndex];
            }
            mLength = ib.Length;
        }

        #region ICloneable Members

        public object Clone()
        {
            return new InterByte(this);
        }

        #endregion

        #region " XmlSerializable "

        public InterByte(System.Runtime.Serialization.SerializationInfo info,
                 System.Runtime.Serialization.StreamingContext context)
        {
            SerializationVersion streamVersion
                = (SerializationVersion)info.GetValue("SerializationVersion", typeof(SerializationVersion));
            //---------------------
            if (streamVersion.IsGreaterOrEqualTo(1, 0, 0))
            {
                mBitStates = (BitState[])info.GetValue("mBitStates", typeof(BitState[]));
                mBitValues = (int[])info.GetValue("mBitValues", typeof(int[]));
                mLength = info.GetInt32("mLength");
            }
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("mBitStates", mBitStates);
            info.AddValue("mBitValues", mBitValues);
            info.AddValue("mLength", mLength);
        }


        #endregion //XmlSerializable


        /// <summary>
        /// Titles are 1-based, so index 0 is titled "1".
        /// </summary>
        public string GetBitTitle(int index)
        {
            return (index + 1).ToString(DisturbanceBlockComponent.Culture);
        }

        public string GetBitTitleTooltip(int index)
        {
            return GetBitTitle(index);
        }

        public bool IsDataStartBit(int index)
        {
            return false;
        }

        public bool IsDataStopBit(int index)
        {
            return false;
        }

        /// <summary>
        /// Only the first Length positions are checked.
        /// </summary>
        public bool IsRecessiveDisturbance()
        {
            for (int lIndex = 0; lIndex < mLength; lIndex++)
                if (mBitStates[lIndex] == BitState.MakeRecissive)
                    return true;

            return false;
        }

        public bool IsDominantDisturbance()
        {
            for (int lIndex = 0; lIndex < mLength; lIndex++)
                if (mBitStates[lIndex] == BitState.MakeDominant)
                    return true;

            return false;
        }

        /// <summary>
        /// Only the first Length positions are counted.
        /// </summary>
        public int GetDisturbedBitsCount()
        {
            int count = 0;
            for (int lIndex = 0; lIndex < mLength; lIndex++)
                if (mBitStates[lIndex] != BitState.Ignore)
                    count++;

            return count;
        }

        /// <summary>
        /// Unlike the other queries, this scans all 15 positions from 0 regardless of Length, so
        /// states left beyond Length still count unless RemovedDisturbanceInUnusedPositions has
        /// cleared them. Runs are counted as in NormalByte.
        /// </summary>
        public int GetCompressedDisturbedBitCount()
        {
            int count = 0;
            BitState lDistBit = BitState.Ignore;

            for (uint lIndex = 0; lIndex < mBitStates.Length; lIndex++)
            {
                if (lDistBit == BitState.Ignore || lDistBit != mBitStates[lIndex])
                {
                    lDistBit = mBitStates[lIndex];
                    if (lDistBit != BitState.Ignore)
                        count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Resets positions from Length to 14 to Ignore with value 1, so states beyond a shortened
        /// Length stop counting. Nothing changes when Length is 15 or more.
        /// </summary>
        public void RemovedDisturbanceInUnusedPositions()
        {
            for (int lIndex = mLength; lIndex < mBitStates.Length; lIndex++)
            {
                mBitStates[lIndex] = BitState.Ignore;
                mBitValues[lIndex] = 1;
            }

        }

        /// <summary>
        /// Clears the states of all 15 positions, even those beyond Length; the values are kept.
        /// </summary>
        public void ResetBitDisturbances()
        {
            for (int lIndex = 0; lIndex < mBitStates.Length; lIndex++)
                mBitStates[lIndex] = BitState.Ignore;
        }
    }

    /// <summary>
    /// Either disturbs the whole bus at a level or disturbs the response of one frame, as chosen by
    /// the host entry's DistAfterId.
    /// </summary>
    [Serializable]
    [Versionable(1, 0, 0)]
    class DistDataBus : DistData, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// The deserialization constructor leaves both host references null, so SetHostReferences
        /// must be called before PerformRTAction, StopRTAction, UseLengthValue or any member that
        /// reads UseLengthValue.
        /// </summary>
        private DisturbanceBlockData mHostDistBlock;
        private DistEntryData mHostEntry;

        private BitState mLevel;
        /// <summary>
        /// Write-only; the level is read back through GetLevelAsStr, GetLevelType and
        /// PerformRTAction.
        /// </summary>
        public BitState Level
        {
            set { mLevel = value; }
        }

        private int mLength;
        public int Length
        {
            get { return mLength; }
            set { mLength = value; }
        }

        public DistEntryType DisturbanceType
        {
            get { return DistEntryType.BusDisturbance; }
        }

        /// <summary>
        /// A new disturbance defaults to dominant, one bit long and permanent.
        /// </summary>
        public DistDataBus(DistEntryData hostEntry)
        {
            mHostEntry = hostEntry;
            mHostDistBlock = hostEntry.DistBlockHost;

            mLevel = BitState.MakeDominant;
            mLength = 1;
            mPermanent = true;
        }


        #region ISerializable
        public DistDataBus(System.Runtime.Serialization.SerializationInfo info,
                 System.Runtime.Serialization.StreamingContext context)
        {
            SerializationVersion streamVersion
                = (SerializationVersion)info.GetValue("SerializationVersion", typeof(SerializationVersion));
            //---------------------
            if (streamVersion.IsGreaterOrEqualTo(1, 0, 0))
            {
                mLevel = (BitState)info.GetValue("mLevel", typeof(BitState));
                // The stored length is 16 times the bit count, so a stored 48 becomes 3; integer
                // division drops any remainder.
                mLength = (info.GetInt32("mLength") / 16);
                mPermanent = info.GetBoolean("mPermanent");
            }
        }
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("mLevel", mLevel);
            // Multiplied by 16 to match the division when the value is read back.
            info.AddValue("mLength", (mLength * 16));
            info.AddValue("mPermanent", mPermanent);
        }
        #endregion //ISerializable


        public void SetHostReferences(DisturbanceBlockData HostDistBlock, DistEntryData hostEntry)
        {
            mHostDistBlock = HostDistBlock;
            mHostEntry = hostEntry;
        }

        #region DistData Members

        // unresolved data handling
        public void ResolveSymbolically()
        {
        }

        public void ResetSymbolicData()
        {
        }

        // runtime functions

        private const int FRAME_ID_UNDEFINED = 255;

        /// <summary>
        /// Recorded by PerformRTAction so that StopRTAction stops the disturbance that was actually
        /// started, even if the host entry changes in between. Until then StopRTAction calls
        /// StopDisturbance on channel 1.
        /// </summary>
        private byte mFrameIDForStopDisturbance = (byte)FRAME_ID_UNDEFINED;
        private byte mChannelForStopDisturbance = 1;

        private bool mPermanent;
        public bool PermanentDisturbance
        {
            set { mPermanent = value; }
            get { return mPermanent; }
        }


        /// <summary>
        /// Does nothing unless the application object is an ILINApplication. A DistAfterId of 255
        /// starts a bus disturbance; otherwise a response disturbance is set for that frame ID. The
        /// level is sent as 0 for dominant and 1 otherwise. In the bus branch UseLengthValue is
        /// false, so a non-permanent disturbance passes mLength and a permanent one passes -1
        /// converted to uint.
        /// </summary>
        public void PerformRTAction()
        {
            Vector.CANalyzer.LIN.ILINApplication lApp = mHostDistBlock.AppData.AppObject as Vector.CANalyzer.LIN.ILINApplication;
            if (lApp == null)
                return;

            mFrameIDForStopDisturbance = (byte)mHostEntry.DistAfterId;
            mChannelForStopDisturbance = (byte)mHostEntry.ChannelIndex;
            if (FRAME_ID_UNDEFINED == mHostEntry.DistAfterId) // bus disturbance
            {
                lApp.LinRtTransmitter.StartDisturbance((ushort)mHostEntry.ChannelIndex,
                    (uint)((!UseLengthValue && !PermanentDisturbance) ? mLength : -1),
                    (uint)(BitState.MakeDominant == mLevel ? 0 : 1));
            }
            else // response disturbance
            {
                lApp.LinRtTransmitter.SetRespDisturbance((ushort)mHostEntry.ChannelIndex, (byte)mHostEntry.DistAfterId,
                    (uint)mLength, (uint)(BitState.MakeDominant == mLevel ? 0 : 1), 0u);
            }
        }


        /// <summary>
        /// Chooses between stopping a bus disturbance and resetting a response disturbance using
        /// the values stored by PerformRTAction, not the host entry's current ones.
        /// </summary>
        public void StopRTAction()
        {
            Vector.CANalyzer.LIN.ILINApplication lApp = mHostDistBlock.AppData.AppObject as Vector.CANalyzer.LIN.ILINApplication;
            if (lApp == null)
                return;

            if (FRAME_ID_UNDEFINED == mFrameIDForStopDisturbance)
            {
                lApp.LinRtTransmitter.StopDisturbance((ushort)mChannelForStopDisturbance);
            }
            else
            {
                lApp.LinRtTransmitter.ResetRespDisturbance((ushort)mChannelForStopDisturbance, mFrameIDForStopDisturbance);
            }
        }
        #endregion

        // bus string
        public string GetLevelAsStr()
        {
            // Any level other than MakeDominant is reported as "Recessive".
            String level = (mLevel == BitState.MakeDominant) ? "Dominant" : "Recessive"; 
            return level;
        }

        // resp string
        public string GetTextualDescription()
        {
            // A permanent bus disturbance returns just the single space. Otherwise a length of 0
            // gives "no disturbance" and a length of 3 gives " 3 bits".
            string lDescStr = " ";

            if (!(PermanentDisturbance && !UseLengthValue))
            {
                if (mLength == 0)
                    lDescStr = "no disturbance";
                else
                    lDescStr += mLength.ToString(DisturbanceBlockComponent.Culture) + " bits";
            }

            return lDescStr;
        }

        /// <summary>
        /// A zero length gives None only when the disturbance is not permanent; a permanent one
        /// reports its level even when the length is 0.
        /// </summary>
        public DistLevelType GetLevelType()
        {
            if (mLength == 0 && PermanentDisturbance == false)
                return DistLevelType.None;

            if (mLevel == BitState.MakeDominant)
                return DistLevelType.Dominant;
            else if (mLevel == BitState.MakeRecissive)
                return DistLevelType.Recessive;

            return DistLevelType.None;
        }

        /// <summary>
        /// Response disturbances and non-permanent bus disturbances return mLength; only a
        /// permanent bus disturbance returns -1.
        /// </summary>
        public int GetDisturbedBitsCount()
        {
            if (UseLengthValue || !PermanentDisturbance)
                return mLength;
            else
                return -1; // -1 for permanent
        }

        /// <summary>
        /// True when the host entry names a frame ID other than 255, meaning a response disturbance
        /// whose length always applies.
        /// </summary>
        public bool UseLengthValue
        {
            get { return (FRAME_ID_UNDEFINED != mHostEntry.DistAfterId); }
        }
    }
}
