using System;
using System.Collections.Generic;
using System.Globalization;
using Vector.CANalyzer;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.LIN;
using Vector.COMdbLib;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Contains references to important processing data.
    /// </summary>
    internal class ApplicationData
    {
        private Vector.CANalyzer.IApplication mAppObject = null;             // reference to the main application
        private DBLibManager mDBLibMan = null;              // reference to the database library manager
        private List<ChannelData> mChannels = null;         // reference to list of channels
        private DisturbanceBlockData mDisturbanceBlockData;

        // indicates that a measurement is running
        private bool mIsMeasurementRunning = false;

        // indicates if the module is able to configure the loaded database (CANoe Pro 7.2 and CANoe.Run 8.0)
        private bool mIsNoConfigurationAllowed = false;

        /// <summary>
        /// Get the reference to the main application.
        /// </summary>
        public Vector.CANalyzer.IApplication AppObject
        {
            get { return mAppObject; }
        }

        /// <summary>
        /// Get the reference to the channel list.
        /// </summary>
        public List<ChannelData> Channels
        {
            get { return mChannels; }
        }

        /// <summary>
        /// Get or set the measurement running state.
        /// </summary>
        public bool IsMeasurementRunning
        {
            get { return mIsMeasurementRunning; }
            set
            {
                mIsMeasurementRunning = value;
                // Each channel's start/stop hook runs only after the flag is stored, so a handler
                // that reads IsMeasurementRunning sees the new state. Channels added later by
                // UpdateChannelsData get no hook call.
                foreach (ChannelData data in mChannels)
                {
                    if (mIsMeasurementRunning)
                    {
                        data.OnMeasurementStart();
                    }
                    else
                    {
                        data.OnMeasurementStop();
                    }
                }
            }
        }

        /// <summary>
        /// Property indicates if the module is able to configure the loaded database (CANoe Pro 7.2 and CANoe.Run 8.0)
        /// </summary>
        public bool IsNoConfigurationAllowed
        {
            get { return mIsNoConfigurationAllowed; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ApplicationData(DisturbanceBlockData data)
        {
            // This constructor is used on deserialization, before an application object exists;
            // SetApplicationObject supplies it later.
            mChannels = new List<ChannelData>();
            mDisturbanceBlockData = data;
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public ApplicationData(Vector.CANalyzer.IApplication appObject, DBLibManager dbLibMan, DisturbanceBlockData data)
        {
            mAppObject = appObject;
            mDBLibMan = dbLibMan;
            mChannels = new List<ChannelData>();
            mDisturbanceBlockData = data;
        }

        /// <summary>
        /// The channel list is left unchanged; call UpdateChannelsData afterwards to rebuild it
        /// against the new application.
        /// </summary>
        public void SetApplicationObject(Vector.CANalyzer.IApplication appObject, DBLibManager dbLibMan, DisturbanceBlockData data)
        {
            mAppObject = appObject;
            mDisturbanceBlockData = data;
            mDBLibMan = dbLibMan;
        }

        /// <summary>
        /// Gets the reference to the channel object.
        /// </summary>
        /// <returns></returns>
        public ChannelData GetChannelData(int channelIndex)
        {
            // This matches on ChannelData.Index rather than the list position, and returns null
            // when no channel has that index.
            foreach (ChannelData data in mChannels)
            {
                if (data.Index == channelIndex)
                {
                    return data;
                }
            }
            return null;
        }

        public bool IsHexMode()
        {
            // With no application object, numbers are always shown and parsed as decimal.
            return mAppObject != null && mAppObject.Options.HexadecimalNumberDisplay;
        }

        public string GetHexDecNumberAsText(uint value)
        {
            if (IsHexMode())
            {
                // Values 0 to 9 read the same in both bases, so they get no prefix. For example, 9
                // shows as "9" and 63 shows as "0x3F".
                string prefix = (value <= 9) ? "" : "0x";
                return prefix + value.ToString("X", DisturbanceBlockComponent.Culture);
            }
            return value.ToString(DisturbanceBlockComponent.Culture);
        }

        public int GetHexDecNumberFromText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return -1;
            }

            bool hexEnabled = IsHexMode();
            string str = text.Trim();
            // An explicit "0x" prefix forces hex parsing even when the display is set to decimal.
            // So "0x10" gives 16 in either mode.
            if (str.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                hexEnabled = true;
                str = str.Substring(2, str.Length - 2);
            }

            uint val = 0;
            if (UInt32.TryParse(str, hexEnabled ? System.Globalization.NumberStyles.HexNumber : System.Globalization.NumberStyles.Integer, DisturbanceBlockComponent.Culture, out val))
            {
                // Values above Int32.MaxValue wrap to negative numbers here, and callers treat a
                // negative result as failure.
                return (int)val;
            }
            return -1;
        }

        /// <summary>
        /// Try to lookup a frame in the current database(channel) with the given string name or HexDec id.
        /// </summary>
        public int GetFrameIdFromFrameText(string text, int channelIndex)
        {
            string str = text.Trim();
            char[] separators = new char[] { ' ', '(', ')' };
            // This splits the "Name (0x12)" form produced by GetDistAfterHeaderAsStr into the name
            // and the id.
            string[] split = str.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if ((split == null) || (split.Length == 0) || (split[0] == null))
            {
                // unable to parse text input
                return -1;
            }

            // Channel indexes are 1-based. For an unknown channel, the whole text is parsed as a
            // plain number.
            if ((channelIndex <= 0) || (channelIndex > mChannels.Count) || (mChannels[channelIndex - 1] == null))
            {
                return GetHexDecNumberFromText(text);
            }

            ILINFrame frame = mChannels[channelIndex - 1].GetFrameByName(split[0]);
            // When the name is unknown but the bracketed id is in 0..0x3F, the typed id is
            // accepted even if no frame has it.
            if ((frame == null) && (split.Length > 1) && (split[1] != null))
            {
                int id = GetHexDecNumberFromText(split[1]);
                if (IsIdValid(id))
                {
                    return id;
                }
            }

            if (frame != null)
            {
                return (int)frame.ID;
            }
            // If no name matches, the whole text is parsed as a number, which gives -1 for a "Name
            // (id)" form.
            return GetHexDecNumberFromText(text);
        }

        /// <summary>
        /// handles LDF PID naming mode - Try to lookup a frame Id in the current database(channel) with the given protected id (PID).
        /// </summary>
        /// <param name="text">input from the GUI </param>
        /// <param name="channelIndex"> current channel index</param>
        /// <returns>the matching frame id, or -1 if a frame id could not be resolved</returns>
        public int GetFramePidFromFrameText(string text, int channelIndex)
        {
            string str = text.Trim();
            char[] separators = new char[] { ' ', '(', ')' };
            string[] split = str.Split(separators, StringSplitOptions.RemoveEmptyEntries);
            if ((split == null) || (split.Length == 0) || (split[0] == null)
                || (channelIndex <= 0) || (channelIndex > mChannels.Count) 
                || (mChannels[channelIndex - 1] == null))
            {
                // unable to parse text input
                return -1;
            }

            ILINFrame frame = null;
            int PID = 0;

            // handle resolving (type-in) of the PID
            if (Int32.TryParse(split[0], out PID) && ChannelData.IsPIDValid(PID))
            {
                int id = ChannelData.PID2FrameId(PID);
                frame = mChannels[channelIndex - 1].GetFrameByID(id);
            }

            if (frame != null)
            {
                // GUI shows the PID. Lets calculate it from the FrameId
                return ChannelData.FrameId2PID((int)frame.ID);
            }

            // last chance - lets try to resolve it as a [0x0..0x3F] frame id value
            return GetHexDecNumberFromText(split[0]);
        }

        public int GetFrameLength(int id, int channelIndex)
        {
            // This is the default length when the channel or the frame is unknown.
            int len = 8;

            if ((channelIndex > 0) && (channelIndex <= mChannels.Count) && (mChannels[channelIndex - 1] != null))
            {
                ILINFrame frame = mChannels[channelIndex - 1].GetFrameByID(id);
                if (frame != null)
                {
                    len = (int)frame.Size;
                }
            }

            return len;
        }

        public static bool IsIdValid(int id)
        {
            return ((id >= 0x00) && (id <= ChannelData.kMaxFrameId));
        }

        public string GetDistAfterHeaderAsStr(string distAfterIdFrameName, uint distAfterId, DistEntryType distType)
        {
            // 0xFF marks "no specific preceding frame". It shows as "none" for response
            // disturbances and as "any" for the other types.
            if (0xFF == distAfterId)
            {
                if (DistEntryType.ResponseDisturbance != distType)
                {
                    return mDisturbanceBlockData.AnyString;
                }
                return mDisturbanceBlockData.NoneString;
            }
            string placeholder = (DistEntryType.ResponseDisturbance == distType) ? mDisturbanceBlockData.NoneString : mDisturbanceBlockData.AnyString;
            // A name equal to the placeholder text is treated as absent, so the placeholder is
            // never shown together with an id.
            bool bNameInformationExists = !string.IsNullOrEmpty(distAfterIdFrameName) && distAfterIdFrameName != placeholder;
            return (bNameInformationExists ? distAfterIdFrameName + " (" : "") + this.GetHexDecNumberAsText(distAfterId) + (bNameInformationExists ? ")" : "");
        }

        public string GetPIDAsStr(string frameName, uint pId)
        {
            bool bNameInformationExists = !string.IsNullOrEmpty(frameName);
            return this.GetHexDecNumberAsText(pId) + (bNameInformationExists ? " (" + frameName + ")" : "");
        }

        public string GetChannelAsStr(int index)
        {
            string res = "LIN " + index.ToString(DisturbanceBlockComponent.Culture);
            ChannelData data = GetChannelData(index);
            if ((data != null) && (data.NetworkName.Length > 0))
            {
                // GetChannelData matches on Index, but this line indexes by position. The two
                // agree only while channels are stored in order from 1.
                res += " (" + mChannels[index - 1].NetworkName + ")";
            }
            return res;
        }

        public static int GetChannelFromText(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return 0;
            }
            // This expects the "LIN n ..." form from GetChannelAsStr. Any other text returns 0.
            string[] split = text.Split(new char[] { ' ' });
            int ch = 0;
            if ((split.Length > 1) && (!string.IsNullOrEmpty(split[1])) && int.TryParse(split[1], out ch))
            {
                return ch;
            }
            return 0;
        }

        /// <summary>
        /// Update the attached channels 
        /// </summary>
        public void UpdateChannelsData()
        {
            // The list is cleared first, so without an application or a LIN application the module
            // ends up with no channels.
            mChannels.Clear();

            if ((mAppObject == null) || (mDBLibMan == null))
            {
                return;
            }

            ILINApplication linApp = mAppObject as ILINApplication;
            if (linApp == null)
            {
                return;
            }

            int cnt = mAppObject.Configuration.GetChannels(BusType.BUS_LIN);
            for (int ch = 1; ch <= cnt; ++ch)
            {
                ChannelData data = new ChannelData(mAppObject, mDBLibMan, ch);
                mChannels.Add(data);
            }

            // Once this flag is set it is never cleared by later updates.
            if (!mIsNoConfigurationAllowed)
            {
                //Cross check with CANoe Pro (as long as the feature is not available in mainline)
                IApplication app = this.AppObject as IApplication;
                mIsNoConfigurationAllowed = (app == null || (!app.IsCANoePro && !app.IsCANoeRun));
            }
        }

        public void ShowHelp(OnlineHelpPage helpPage)
        {
            // now show online help topic
            switch (helpPage)
            {
                case OnlineHelpPage.Main:
                    // These are numeric topic ids. Unknown pages fall back to the main topic.
                    mAppObject.ShowHelp(27192);
                    return;

                case OnlineHelpPage.HWrestriction:
                    mAppObject.ShowHelp(27193);
                    return;

                default:
                    mAppObject.ShowHelp(27192);
                    return;
            }
        }
    }
}
