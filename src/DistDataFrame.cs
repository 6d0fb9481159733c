/*
 * Holds the disturbance of one header or response byte and of the interbyte space after it, as one
 * NormalByte and one InterByte bit array, along with the response byte count and the number of
 * executions. The fields are saved through ISerializable, but the host block and entry are not, so
 * SetHostReferences must be called after loading and before PerformRTAction, StopRTAction or
 * ModifyExecutionsToExpect. PerformRTAction packs both arrays into a dominant mask and a recessive
 * mask for the LIN runtime transmitter. It also records the channel and frame identifier so that
 * StopRTAction later undoes the same disturbance.
 */
using System;
using System.Collections.Generic;
using Vector.CANalyzer.Serialization;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Disturbance of the bits of one header or response byte and of the interbyte space next to
    /// it; item 0 of NormalBytes and InterBytes is what the host entry's DistByteType names.
    /// </summary>
    [Serializable]
    [Versionable(1, 0, 0)]
    class DistDataFrame : DistData, System.Runtime.Serialization.ISerializable
    {
        /// <summary>
        /// These two references are not serialized, so they stay null after loading until
        /// SetHostReferences sets them.
        /// </summary>
        private DisturbanceBlockData mHostDistBlock;
        private DistEntryData mHostEntry;

        private DistEntryType mType;
        private List<NormalByte> mNormalBytes;
        private List<InterByte> mInterBytes;
        private int mDataBytesCount;
        private int mExecutions;

        // interbyte spaces always have 15-Bit length
        private const int INTERBYTE_LENGTH = 15;
        // the interbyte space's bits follow the 10 bits of the byte in the RT bit masks
        private const int INTERBYTE_MASK_OFFSET = 10;
        /// <summary>
        /// This marks that no frame identifier has been recorded; StopRTAction then stops all
        /// disturbance on the channel instead of resetting a single frame.
        /// </summary>
        private const int FRAME_ID_UNDEFINED = 255;

        public DistEntryType DisturbanceType
        {
            get { return mType; }
        }

        public List<NormalByte> NormalBytes
        {
            get { return mNormalBytes; }
        }

        public List<InterByte> InterBytes
        {
            get { return mInterBytes; }
        }

        /// <summary>
        /// The response bytes including the checksum (at most 9).
        /// </summary>
        public int DataBytesCount
        {
            get { return mDataBytesCount; }
            set { mDataBytesCount = value; }
        }

        public int Executions
        {
            get { return mExecutions; }
        }

        public DistDataFrame(DistEntryData hostEntry, DistEntryType type, int frameLength)
        {
            mHostEntry = hostEntry;
            mHostDistBlock = hostEntry.DistBlockHost;

            mType = type;
            // The extra byte counts the checksum, so a frame length of 8 gives 9. This
            // constructor, unlike SetResponseValidBytesCount, does not cap the result at 9.
            mDataBytesCount = frameLength + 1;
            mExecutions = 1;
            UpdateDistByte();
        }

        #region ISerializable
        public DistDataFrame(System.Runtime.Serialization.SerializationInfo info,
                 System.Runtime.Serialization.StreamingContext context)
        {
            // A stream older than 1.0.0 sets nothing here, which leaves both lists null. The field
            // initializers of mFrameIDForStopDisturbance and mChannelForStopDisturbance still run
            // for this constructor.
            SerializationVersion streamVersion
                = (SerializationVersion)info.GetValue("SerializationVersion", typeof(SerializationVersion));
            //---------------------
            if (streamVersion.IsGreaterOrEqualTo(1, 0, 0))
            {
                mType = (DistEntryType)info.GetValue("mType", typeof(DistEntryType));
                mNormalBytes = (List<NormalByte>)info.GetValue("mNormalBytes", typeof(List<NormalByte>));
                mInterBytes = (List<InterByte>)info.GetValue("mInterBytes", typeof(List<InterByte>));
                mDataBytesCount = info.GetInt32("mDataBytesCount");
                mExecutions = info.GetInt32("mExecutions");
            }
        }

        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info,
                System.Runtime.Serialization.StreamingContext context)
        {
            info.AddValue("mType", mType);
            info.AddValue("mNormalBytes", mNormalBytes);
            info.AddValue("mInterBytes", mInterBytes);
            info.AddValue("mDataBytesCount", mDataBytesCount);
            info.AddValue("mExecutions", mExecutions);
        }
        #endregion //ISerializable

        public void SetHostReferences(DisturbanceBlockData HostDistBlock, DistEntryData hostEntry)
        {
            mHostDistBlock = HostDistBlock;
            mHostEntry = hostEntry;
        }

        public void SetResponseValidBytesCount(int frameLength)
        {
            // Capped at 9 bytes (8 data bytes plus the checksum): a length of 4 gives 5, and a
            // length of 10 gives 9.
            mDataBytesCount = Math.Min(frameLength + 1, 9);
        }

        public void ModifyExecutionsToExpect(int executions)
        {
            // The host entry is notified only on a real change, so setting the same value again
            // does not mark the configuration as modified.
            if (mExecutions != executions)
            {
                mExecutions = executions;
                mHostEntry.ConfigurationDataChanged();
            }
        }

        /// <summary>
        /// A new disturbed byte starts with new bit arrays: no disturbed bits and unknown values.
        /// </summary>
        public void UpdateDistByte()
        {
            // New list objects are created instead of clearing the old ones. MainForm.ShowBits
            // compares array references, so it rebuilds its columns for the new arrays.
            mNormalBytes = new List<NormalByte> { new NormalByte() };
            mInterBytes = new List<InterByte> { new InterByte(INTERBYTE_LENGTH) };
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

        private byte mFrameIDForStopDisturbance = (byte)FRAME_ID_UNDEFINED;
        /// <summary>
        /// The runtime transmitter takes the channel as a ushort, and these fields are narrowed to
        /// byte when PerformRTAction records them.
        /// </summary>
        private byte mChannelForStopDisturbance = 1;

        public void PerformRTAction()
        {
            // Without a LIN application object, nothing is sent and nothing is recorded for a
            // later stop.
            Vector.CANalyzer.LIN.ILINApplication lApp = mHostDistBlock.AppData.AppObject as Vector.CANalyzer.LIN.ILINApplication;
            if (lApp == null)
                return;

            // The channel and identifier are recorded before the call, so StopRTAction targets
            // what was actually sent even if the entry is edited afterwards.
            mFrameIDForStopDisturbance = (byte)mHostEntry.DistAfterId;
            mChannelForStopDisturbance = (byte)mHostEntry.ChannelIndex;
            lApp.LinRtTransmitter.SetFrameDisturbance((ushort)mHostEntry.ChannelIndex, (byte)mHostEntry.DistAfterId,
                (byte)mHostEntry.DistByteType2ByteIndex(), mHostEntry.IsInterByteDisturbance(),
                GetBitMask(BitState.MakeDominant), GetBitMask(BitState.MakeRecissive), (uint)mExecutions);
        }

        public void StopRTAction()
        {
            Vector.CANalyzer.LIN.ILINApplication lApp = mHostDistBlock.AppData.AppObject as Vector.CANalyzer.LIN.ILINApplication;
            if (lApp == null)
                return;

            // The identifier is 255 either before any PerformRTAction call or when the entry's
            // DistAfterId is 255. In that case the whole channel's disturbance is stopped;
            // otherwise only the response disturbance of the recorded frame is reset.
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

        /// <summary>
        /// Each byte bit i maps to mask bit i, and each interbyte bit i maps to mask bit 10 + i, so
        /// the 15 interbyte bits use mask bits 10 to 24. For example, a dominant byte bit 3 and a
        /// dominant interbyte bit 0 give 0x8 | 0x400 = 0x408.
        /// </summary>
        private uint GetBitMask(BitState state)
        {
            uint mask = 0;
            for (int lIndex = 0; lIndex < mNormalBytes[0].BitStates.Length; lIndex++)
                if (mNormalBytes[0].BitStates[lIndex] == state)
                    mask |= 1u << lIndex;
            for (int lIndex = 0; lIndex < mInterBytes[0].Length; lIndex++)
                if (mInterBytes[0].BitStates[lIndex] == state)
                    mask |= 1u << (INTERBYTE_MASK_OFFSET + lIndex);
            return mask;
        }

        public string GetTextualDescription()
        {
            int count = GetDisturbedBitsCount();
            // The count has a leading space, so 3 disturbed bits give " 3 bits", while 0 gives "no
            // disturbance".
            return (count == 0) ? "no disturbance" : " " + count.ToString(DisturbanceBlockComponent.Culture) + " bits";
        }

        public DistLevelType GetLevelType()
        {
            // The level type combines both arrays, so a dominant byte bit together with a
            // recessive interbyte bit gives RecessiveAndDominant.
            bool dominant = mNormalBytes[0].IsDominantDisturbance() || mInterBytes[0].IsDominantDisturbance();
            bool recessive = mNormalBytes[0].IsRecessiveDisturbance() || mInterBytes[0].IsRecessiveDisturbance();

            if (dominant && recessive)
                return DistLevelType.RecessiveAndDominant;
            if (dominant)
                return DistLevelType.Dominant;
            if (recessive)
                return DistLevelType.Recessive;
            return DistLevelType.None;
        }

        public int GetDisturbedBitsCount()
        {
            return mNormalBytes[0].GetDisturbedBitsCount() + mInterBytes[0].GetDisturbedBitsCount();
        }
    }
}
