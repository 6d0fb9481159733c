using System;
using System.Globalization;
using System.IO;
using System.Windows.Forms;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.Serialization;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// The block as the host loads it: it holds the persistent data, opens the window and passes
    /// the host's configuration, measurement and change events on.
    /// </summary>
    public class DisturbanceBlockComponent
    {
        private readonly Vector.CANalyzer.IApplication mAppObject;
        private readonly DBLibManager mDBLibMan;
        private readonly bool mIsModuleActive;
        private DisturbanceBlockData mData;
        private MainForm mMainForm;

        /// <summary>
        /// The culture of every number the block formats or parses.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return CultureInfo.InvariantCulture; }
        }

        /// <summary>
        /// Raised when the block's configuration changed and needs saving.
        /// </summary>
        public event EventHandler DataModified;

        /// <summary>
        /// The block's window.
        /// </summary>
        public Form Window
        {
            get { return mMainForm; }
        }

        public DisturbanceBlockComponent(Vector.CANalyzer.IApplication appObject, DBLibManager dbLibMan, bool isLinModuleActive)
        {
            mAppObject = appObject;
            mDBLibMan = dbLibMan;
            mIsModuleActive = isLinModuleActive;
            SetData(new DisturbanceBlockData(appObject, dbLibMan, isLinModuleActive));
        }

        public void Save(Stream stream, SerializationVersion targetVersion)
        {
            ConfigurationSerializer.Save(stream, mData, targetVersion);
        }

        public void Load(Stream stream)
        {
            DisturbanceBlockData data = (DisturbanceBlockData)ConfigurationSerializer.Load(stream);
            data.ModuleActive = mIsModuleActive;
            data.SetApplicationObject(mAppObject, mDBLibMan);
            data.SetEntriesHostReference();
            mMainForm.Close();
            SetData(data);
        }

        public void OnMeasurementStart()
        {
            mData.AppData.IsMeasurementRunning = true;
            mMainForm.mEntriesGrid.PrintWriteMessageOnUnsupportedHardware();
            mMainForm.mEntriesGrid.InvalidateActionColumn();
        }

        public void OnMeasurementStop()
        {
            foreach (DistEntryData entry in mData.Entries)
            {
                if (entry.Activated)
                {
                    entry.PerformRTAction();
                }
                entry.OnMeasurementStop();
            }
            mData.AppData.IsMeasurementRunning = false;
            mMainForm.mEntriesGrid.InvalidateActionColumn();
        }

        /// <summary>
        /// A disturbance is running on the channel; no entry may be activated there until it ends.
        /// </summary>
        public void OnDisturbanceStarted(int channel)
        {
            SetActiveDisturbance(channel, true);
            mMainForm.mEntriesGrid.InvalidateActionColumn();
        }

        /// <summary>
        /// A disturbance on the channel ended by itself.
        /// </summary>
        public void OnDisturbanceFinished(int channel)
        {
            SetActiveDisturbance(channel, false);
            mData.OnDisturbanceFinished(channel);
            mData.RuntimeStateChanged();
        }

        public void OnDatabaseChanged() { OnCANwinEvent(CANwinEvent.DbChange); }
        public void OnGlobalOptionsChanged() { OnCANwinEvent(CANwinEvent.GlobalOptionsChange); }
        public void OnLinHardwareChanged() { OnCANwinEvent(CANwinEvent.LinHWChange); }
        public void OnChannelAttachmentChanged() { OnCANwinEvent(CANwinEvent.ChannelAttachmentChanged); }
        public void OnChannelConfigurationChanged() { OnCANwinEvent(CANwinEvent.ChannelConfigurationChanged); }
        public void OnNetworkNameChanged() { OnCANwinEvent(CANwinEvent.NetworkNameChanged); }

        private void OnCANwinEvent(CANwinEvent eventType)
        {
            // only a changed option leaves the channels and the database as they were
            if (eventType != CANwinEvent.GlobalOptionsChange)
            {
                mData.AppData.UpdateChannelsData();
                mData.ResolveBlockDataSymbolically();
            }
            mMainForm.mEntriesGrid.OnCANwinEvent(eventType);
        }

        private void SetActiveDisturbance(int channel, bool active)
        {
            ChannelData channelData = mData.AppData.GetChannelData(channel);
            if (channelData != null)
            {
                channelData.ActiveDisturbance = active;
            }
        }

        private void SetData(DisturbanceBlockData data)
        {
            mData = data;
            mData.AppData.UpdateChannelsData();
            mData.ResolveBlockDataSymbolically();
            mData.DataModified += delegate
            {
                EventHandler handler = DataModified;
                if (handler != null)
                {
                    handler(this, EventArgs.Empty);
                }
            };
            mMainForm = new MainForm(mData);
            mMainForm.Show();
        }
    }
}
