using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using Vector.CANalyzer;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.Serialization;
using Vector.CANoe.Simulation;
using Vector.COMdbLib;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Class contains all persistent data (.cfg)
    /// </summary>
    [Versionable(1, 0, 0)]
    [Serializable]
    internal class DisturbanceBlockData : ISerializable
    {
        /// <summary>
        /// This is runtime-only and is not serialized. It is recreated in both constructors.
        /// </summary>
        ApplicationData mAppData = null;                // contains reference to import runtime data structures
        List<DistEntryData> mEntries = null;            // contains all entries 
        UInt32 mCurrentEntryIndex = 0;                  // the current concidered entry at the time when the module was unloaded
        bool mIsActive = false;                         // set if the module is active or not

        // translated entry strings
        private string anyString = Strings.STR_ENTRY_COL_DISTURBANCE_AFTER_ANY;
        private string noneString = Strings.STR_ENTRY_COL_DISTURBANCE_AFTER_NONE;

        /// <summary>
        /// Get the application data entity.
        /// </summary>
        public ApplicationData AppData
        {
            get { return mAppData; }
        }

        /// <summary>
        /// Set or gets the module activation.
        /// </summary>
        public bool ModuleActive
        {
            get { return mIsActive; }
            set { mIsActive = value; }
        }

        /// <summary>
        /// Read only list of all entries.
        /// </summary>
        public ReadOnlyCollection<DistEntryData> Entries
        {
            // Each call wraps the live list, so the view reflects later changes but cannot modify
            // the list.
            get { return new ReadOnlyCollection<DistEntryData>(mEntries); }
        }

        /// <summary>
        /// The currently selected entry.
        /// </summary>
        public UInt32 CurrentEntryIndex
        {
            get { return mCurrentEntryIndex; }
            set { mCurrentEntryIndex = value; }
        }

        public string AnyString
        {
            get { return anyString; }
        }

        public string NoneString
        {
            get { return noneString; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="appObject"></param>
        /// <param name="dbLibMan"></param>
        /// <param name="isModuleActive"></param>
        public DisturbanceBlockData(Vector.CANalyzer.IApplication appObject, DBLibManager dbLibMan, bool isModuleActive)
        {
            mAppData = new ApplicationData(appObject, dbLibMan, this);
            mEntries = new List<DistEntryData>();
            mIsActive = isModuleActive;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public DisturbanceBlockData(SerializationInfo info, StreamingContext context)
        {
            // After deserialization, the application data has no application object until
            // SetApplicationObject is called. Entries also need SetEntriesHostReference.
            mAppData = new ApplicationData(this);
            mEntries = new List<DistEntryData>();

            SerializationVersion version = (SerializationVersion)info.GetValue("SerializationVersion", typeof(SerializationVersion));
            // Older versions keep the empty list and index 0. The module active flag is never
            // restored from the stream.
            if (version.IsGreaterOrEqualTo(1, 0, 0))
            {
                // This replaces the empty list created above, and can be null if the stream stored
                // null.
                this.mEntries = (List<DistEntryData>)info.GetValue("mEntries", typeof(List<DistEntryData>));
                mCurrentEntryIndex = info.GetUInt32("mCurrentEntryIndex");
            }
        }

        /// <summary>
        /// Method fills the serialize data.
        /// </summary>
        /// <param name="info"></param>
        /// <param name="context"></param>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            // Only the entries and the current index are persisted. The version value read on load
            // is not written here.
            info.AddValue("mEntries", mEntries);
            info.AddValue("mCurrentEntryIndex", mCurrentEntryIndex);
        }

        public void SetApplicationObject(Vector.CANalyzer.IApplication appObject, DBLibManager dbLibMan)
        {
            mAppData.SetApplicationObject(appObject, dbLibMan, this);
        }

        #region [DataModification]

        public event EventHandler DataModified;
        public void SetDirtyFlag()
        {
            // Copying the handler to a local avoids a race with an unsubscribe between the null
            // check and the call.
            EventHandler handler = DataModified;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        public event EventHandler RuntimeDataModified;
        public void RuntimeStateChanged()
        {
            EventHandler handler = RuntimeDataModified;
            if (handler != null)
            {
                handler(this, new EventArgs());
            }
        }

        #endregion

        /// <summary>
        /// Method is called if the disturbance has been finished.
        /// </summary>
        /// <param name="channel"></param>
        public void OnDisturbanceFinished(int channel)
        {
            foreach (DistEntryData data in mEntries)
            {
                if (data.Activated && data.ChannelIndex == channel)
                {
                    data.Activated = false;
                }
            }
        }

        /// <summary>
        /// Method to access the data of each available entry.
        /// </summary>
        internal void SetEntriesHostReference()
        {
            foreach (DistEntryData data in mEntries)
            {
                data.SetHostReferences(this);
            }
        }

        /// <summary>
        /// Get the current index position of the entry in the list.
        /// </summary>
        public UInt32 GetIndexPosition(DistEntryData entry)
        {
            // An entry that is null or not found yields 0, which cannot be told apart from the
            // first position.
            UInt32 item = 0;

            if (entry != null)
            {
                int count = mEntries.IndexOf(entry);
                if (count >= 0)
                {
                    item = (UInt32)count;
                }
            }
            return item;
        }

        /// <summary>
        /// Method to add a new entry.
        /// </summary>
        /// <param name="entry"></param>
        public void AddEntry(DistEntryData entry)
        {
            mEntries.Add(entry);
            SetDirtyFlag();
        }

        /// <summary>
        /// Method to remove selected entry.
        /// </summary>
        /// <param name="entry"></param>
        public void RemoveEntry(DistEntryData entry)
        {
            // The disturbance is switched off before removal, because once the entry is gone
            // nothing else can turn it off.
            if (mAppData.IsMeasurementRunning && entry.Activated)
            {
                // deactivate the disturbance first - we don't want that users will have locked channels
                // after the entry has been removed
                entry.PerformRTAction();
            }
            mEntries.Remove(entry);
            SetDirtyFlag();
        }

        public void MoveEntryUp(int indexPosition)
        {
            // The first entry or an out-of-range index is a no-op, and no dirty event is raised.
            if ((indexPosition <= 0) || (indexPosition >= mEntries.Count))
            {
                return;
            }
            DistEntryData data = mEntries[indexPosition];
            mEntries.RemoveAt(indexPosition);
            mEntries.Insert(indexPosition - 1, data);
            SetDirtyFlag();
        }

        public void MoveEntryDown(int indexPosition)
        {
            // The last entry or an out-of-range index is a no-op, and no dirty event is raised.
            if ((indexPosition < 0) || (indexPosition >= (mEntries.Count - 1)))
            {
                return;
            }
            DistEntryData data = mEntries[indexPosition];
            mEntries.RemoveAt(indexPosition);
            mEntries.Insert(indexPosition + 1, data);
            SetDirtyFlag();
        }

        /// <summary>
        /// Method used by serialization.
        /// </summary>
        public void ResolveBlockDataSymbolically()
        {
            foreach (DistEntryData data in mEntries)
            {
                data.ResolveEntrySymbolically();
            }
        }
    }
}
