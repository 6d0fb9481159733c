/*
 * Holds one disturbance entry of a LIN disturbance block: whether it hits a frame header, a frame
 * response or the bus, which channel and frame ID it follows, which byte or inter-byte gap it
 * disturbs, and the disturbance pattern object it owns. InitializeData creates that DistDataFrame
 * or DistDataBus, and the entry keeps a back reference to its host DisturbanceBlockData, whose
 * AppData it queries for channels, frames and measurement state. Text edits go through the
 * Update...ByInputText methods, which re-resolve frame names and byte counts or clamp the
 * disturbed byte to the frame length and, when a value changes, call ConfigurationDataChanged.
 * Runtime activation toggles mActivate through PerformRTAction, is gated by IsActionEnabled and is
 * reset by OnMeasurementStop.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Collections.ObjectModel;

using Vector.CANalyzer.Serialization;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.LIN;
using Vector.COMdbLib;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
  //===================================================================================================================

  [Serializable, Versionable(1, 0, 0)]                      // class version
  class DistEntryData : ISerializable
  {
    // serialized data
    private int                       mDistAfterId;
    /// <summary>
    /// Symbolic name of the frame behind mDistAfterId; stays "" while the ID is 0xff or the channel
    /// has no frame with that ID, and is not serialized, so it has to be resolved again after
    /// loading.
    /// </summary>
    private string                    mDistAfterIdFrameName = "";
    private int                       mChannelIndex;
    private DistByteType              mDistByteType = DistByteType.Unused;
    private DistData                  mDisturbanceData;

    /// <summary>
    /// True means the next action is Activate, so the entry is currently not activated; the
    /// initializer also runs for the deserialization constructor, so loaded entries start inactive.
    /// </summary>
    private bool                      mActivate = true;        // non-persistent

    /// <summary>
    /// Back reference used by nearly every method through AppData, Entries, SetDirtyFlag and
    /// RuntimeStateChanged; the deserialization constructor leaves it null until SetHostReferences
    /// is called.
    /// </summary>
    private DisturbanceBlockData      mHostDistBlock;

    public DistByteType DistByteType
    {
      get
      {
        return mDistByteType;
      }
      set
      {
        mDistByteType = value;
      }
    }
    public int DistAfterId
    {
      get
      {
        return mDistAfterId;
      } 
      set
      {
        // Setting the ID clears the old frame name before resolving the new one; for a response
        // entry this also resets DataBytesCount from the new frame size, or to 9 when no frame
        // matches.
        mDistAfterId = value;

        mDistAfterIdFrameName = "";
        ResolveSymbolicallyDisturbAfterId();
      }
    }
    public string DistAfterIdFrameName
    {
      get
      {
        return mDistAfterIdFrameName;
      }
    }
    public int ChannelIndex
    {
      get
      {
        return mChannelIndex;
      }
    }
    public DistEntryType DistType
    {
      get
      {
        return mDisturbanceData.DisturbanceType;
      }
    }
    public DistData DisturbanceData
    {
      get
      {
        return mDisturbanceData;
      }
    }
    public DisturbanceBlockData DistBlockHost
    {
      get
      {
        return mHostDistBlock;
      }
    }
    public bool Activated
    {
      get
      {
        // Activated is the inverse of mActivate: mActivate true means the next action is
        // Activate, so the entry reads as not activated.
        return !mActivate;
      }
      set
      {
        mActivate = !value;
      }
    }

    /// <summary>
    /// Default entry: channel 1 (channels are 1-based, see GetChannelsWithActivatedDistEntries) and
    /// after-ID 0xff, the value the text editors write for the any/none choice. hostDistBlock must
    /// not be null, because InitializeData resolves names through its AppData.
    /// </summary>
    public DistEntryData(DistEntryType type, DisturbanceBlockData hostDistBlock)
    {
      mHostDistBlock = hostDistBlock;

      mDistAfterId  = 0xff;
      mChannelIndex = 1;

      InitializeData(type);
    }
    public DistEntryData(DistEntryType type, DisturbanceBlockData hostDistBlock, int channelIndex, int distAfterId)
    {
      mHostDistBlock    = hostDistBlock;

      mDistAfterId      = distAfterId;
      mChannelIndex     = channelIndex;

      InitializeData(type);
    }
    /// <summary>
    /// Chooses the starting disturbed byte and the data object per entry type (Sync for header, D1
    /// for response, Unused for bus) and throws for any other type; symbolic resolution runs last
    /// because it needs mDisturbanceData to exist.
    /// </summary>
    void InitializeData(DistEntryType type)
    {
      switch (type)
      {
        case DistEntryType.HeaderDisturbance:
          mDistByteType = DistByteType.Sync;
          mDisturbanceData = new DistDataFrame(this, type, 8);
          break;
        case DistEntryType.ResponseDisturbance:
          mDistByteType = DistByteType.D1;
          mDisturbanceData = new DistDataFrame(this, type, 8);
          break;
        case DistEntryType.BusDisturbance:
          mDistByteType = DistByteType.Unused;
          mDisturbanceData = new DistDataBus(this);
          break;
        default:
          throw new InvalidOperationException(NotLocalized.STR_WRONG_DISTURBANCEENTRY_TYPE);
      }
      ResolveEntrySymbolically();
    }

    //---------------------------------------------------------------------------------------------------------------
    // Serialisation
    //---------------------------------------------------------------------------------------------------------------

    public DistEntryData(SerializationInfo info, StreamingContext context)
    {
      // Only fields stored from class version 1.0.0 on are read; the host reference and frame name
      // are not part of the stream.
      SerializationVersion sv = (SerializationVersion)info.GetValue("SerializationVersion", 
                                                                    typeof(SerializationVersion));
      if ( sv.IsGreaterOrEqualTo(1, 0, 0))
      {
        mDistAfterId        = info.GetInt32("mDistAfterId");
        mDistByteType       = (DistByteType)info.GetValue("mDistByteType", typeof(DistByteType));
        mChannelIndex       = info.GetInt32("mChannelIndex");

        mDisturbanceData    = (DistData)info.GetValue("mDisturbanceData", typeof(DistData));
        // mHostDistBlock is still null here, so the data object gets a null host until the owner
        // calls SetHostReferences on this entry.
        mDisturbanceData.SetHostReferences(mHostDistBlock, this);
      }
    }

    public void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue("mDistAfterId",         mDistAfterId);
      info.AddValue("mDistByteType",        mDistByteType);

      // The streaming context carries the target format version; writing for a format older than
      // 4.9.0 clamps the channel index to at most 32, e.g. channel 40 is stored as 32.
      SerializationVersion sv = (SerializationVersion)context.Context;

      int channelIndex = mChannelIndex;
      if (!sv.IsGreaterOrEqualTo(SerializationVersion.MakeVersion(4, 9, 0)))
        channelIndex = Math.Min(32, channelIndex);

      info.AddValue("mChannelIndex", channelIndex);
      info.AddValue("mDisturbanceData", mDisturbanceData);
    }

    //===============================================================================================================

    #region Methods

    // Update references after re-deserialization
    public void SetHostReferences(DisturbanceBlockData hostDistBlock)
    {
      // Must run after deserialization before any method that touches the host, and passes the
      // same host down to the owned data object.
      mHostDistBlock = hostDistBlock;
      mDisturbanceData.SetHostReferences(hostDistBlock, this);
    }
    /// <summary>
    /// Order matters: names and DataBytesCount are resolved for the new channel first, then the
    /// disturbed byte is clamped against the resulting frame length, and only then is the change
    /// propagated; an unchanged index does nothing.
    /// </summary>
    public void ModifyChannelIndex(int channelIndex)
    {
      if (mChannelIndex != channelIndex)
      {
          mChannelIndex = channelIndex;

          ResolveEntrySymbolically();
          AdjustDistByteByFrameLength();

          ConfigurationDataChanged();
      }
    }
    /// <summary>
    /// Setting mActivate makes Activated false and the next action Activate, without calling
    /// StopRTAction on the data object.
    /// </summary>
    public void OnMeasurementStop()
    {
      // Force a reload of the configuration
      mActivate = true;
    }

    /// <summary>
    /// Returns true only when every check passes, and sets tooltipText to the reason for the first
    /// failing check in the listed order; an InvalidAction (no host) yields false.
    /// </summary>
    public bool IsActionEnabled(out string tooltipText)
    {
      if (mHostDistBlock == null)
      {
        tooltipText = "Cannot perform the action due to internal error!";
        return false;
      }

      tooltipText = "";
      EntryAction action = GetCurrentAction();
      switch (action)
      {
        case EntryAction.Activate:
        case EntryAction.Deactivate:
          if (!mHostDistBlock.AppData.AppObject.Options.IsRealMode)
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_SIMULATED_MODE;
            return false;
          }
          if (!mHostDistBlock.ModuleActive)
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_MODULE_INACTIVE;
            return false;
          }
          if (!IsAnyDisturbanceConfigured())
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_NO_DISTURBANCE_CONFIGURED;
            return false;
          }
          if (!IsDisturbanceSupportedByXLeHW())
          {
              tooltipText = Strings.STR_ACT_TOOLTIP_UNSUPPORTED_DISTURBANCE;
              return false;
          }

          ChannelData channel = mHostDistBlock.AppData.GetChannelData(mChannelIndex);
          if (channel == null)
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_INVALID_CHANNEL;
            return false;
          }
          // No tooltip is set when the measurement is not running, so the text stays empty while
          // the action is disabled.
          if (!mHostDistBlock.AppData.IsMeasurementRunning)
          {
            return false;
          }
          if (!channel.IsDisturbanceSupportedByHardware)
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_HARDWARE_NOT_SUITED;
            return false;
          }
          if (!channel.Enabled)
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_DEACTIVATED_CHANNEL;
            return false;
          }
          // Only checked when activating: the lookup table marks channels that already have an
          // activated entry, and this entry itself is not activated at this point, so any hit
          // means another entry owns the channel. The index is mChannelIndex - 1, e.g. channel 2
          // reads slot 1.
          if (mActivate)
          {
            bool[] channelsWithActDistEntries = GetChannelsWithActivatedDistEntries();
            if (mChannelIndex <= channelsWithActDistEntries.Length && channelsWithActDistEntries[mChannelIndex - 1]) //-V109
            {
              tooltipText = Strings.STR_ACT_TOOLTIP_ONLY_ONE_ENTRY_PER_CHAN;
              return false;
            }
          }
          // The channel may also report an active disturbance from outside this block's entries;
          // deactivation is never blocked by it.
          if (channel.ActiveDisturbance && mActivate)
          {
            tooltipText = Strings.STR_ACT_TOOLTIP_ONLY_ONE_DISTURBANCE_PER_CHAN;
            return false;
          }
          break;
        default:
          return false;
      }
      return true;
    }
    /// <summary>
    /// InvalidAction without a host; otherwise the action follows mActivate alone.
    /// </summary>
    public EntryAction GetCurrentAction()
    {
      if (mHostDistBlock == null)
      {
        return EntryAction.InvalidAction;
      }

      if (!mActivate)
      {
        return EntryAction.Deactivate;
      }
      return EntryAction.Activate;
    }
    public string GetCurrentActionAsText()
    {
      return Action2String(GetCurrentAction());
    }
    private static string Action2String(EntryAction action)
    {
      switch (action)
      {
        case EntryAction.InvalidAction:
          return Strings.STR_ACT_INVALID;
        case EntryAction.Activate:
          return Strings.STR_ACT_ACTIVATE;
        case EntryAction.Deactivate:
          return Strings.STR_ACT_DEACTIVATE;
        default:
          return Strings.STR_ACT_INVALID;
      }
    }

    /// <summary>
    /// The flag is flipped before starting or stopping the data object, and the host is notified in
    /// every case so it can refresh its runtime state.
    /// </summary>
    public void PerformRTAction()
    {
        switch (GetCurrentAction())
	    {
            case EntryAction.Activate:
                mActivate = false;
                mDisturbanceData.PerformRTAction();
                break;
            case EntryAction.Deactivate:
                mActivate = true;
                mDisturbanceData.StopRTAction();
                break;
        }

        // Notify host of status change
        mHostDistBlock.RuntimeStateChanged();

    }


    public void ConfigurationDataChanged()
    {
      // force a reload of the current disturbance action
      if (mHostDistBlock.AppData.IsMeasurementRunning && Activated)
      {
        // Because Activated is true here, GetCurrentAction yields Deactivate, so this call stops
        // the running disturbance and leaves the entry not activated.
        PerformRTAction();
      }

      // notify host that it needs to save the configuration before the application is closed
      mHostDistBlock.SetDirtyFlag();
    }

    /// <summary>
    /// Null input is ignored. The trimmed text is first compared with the host's None string
    /// (response entries) or Any string (other entries) and maps to ID 0xff; anything else is
    /// parsed as a frame on the current channel, and an invalid frame text leaves the entry
    /// unchanged.
    /// </summary>
    public void UpdateDistAfterIdByInputText(string textForUpdate)
    {
      if (textForUpdate == null)
      {
          return;
      }

      int distId  = mDistAfterId;
      int anyId   = 0xff;
      if (((DistType == DistEntryType.ResponseDisturbance) ? mHostDistBlock.NoneString : mHostDistBlock.AnyString) == textForUpdate.Trim())
      {
        // Assigned even when the ID is unchanged, so the setter always re-resolves the name and,
        // for responses, resets DataBytesCount to 9.
        DistAfterId = anyId;
        if (anyId != distId)
        {
            ConfigurationDataChanged();
            if (this.DistType == DistEntryType.ResponseDisturbance)
            {
                return;
            }
        }
      }
      else
      {
        int id = mHostDistBlock.AppData.GetFrameIdFromFrameText(textForUpdate, mChannelIndex);
        if (ApplicationData.IsIdValid(id))
        {
            DistAfterId = id;
            if (id != distId)
            {
                DistDataFrame disturbanceData = mDisturbanceData as DistDataFrame;
                if (disturbanceData != null)
                {
                    // A new frame resizes the valid response bytes to that frame's length before
                    // the disturbed byte is clamped, because the clamp reads the length from the
                    // data object.
                    int dataLength = mHostDistBlock.AppData.GetFrameLength(this.DistAfterId, this.mChannelIndex);
                    disturbanceData.SetResponseValidBytesCount(dataLength);
                    AdjustDistByteByFrameLength();
                }

                ConfigurationDataChanged();
            }
        }
      }
    }

    /// <summary>
    /// Bus entries are skipped. If the current byte type is not valid for the current frame length,
    /// the last supported type is taken, which is CS for response entries and PID for header
    /// entries; e.g. D5 on a 2-byte frame becomes CS. Only the dirty flag is set, no runtime
    /// reload.
    /// </summary>
    public void AdjustDistByteByFrameLength()
    {
      // check if dist data is frame disturbance and the dist byte type is valid
      if (mDisturbanceData as DistDataBus != null)
      {
          return;
      }

      List<DistByteType> supportedDistByteTypes = GetSupportedByteTypes();
      if (supportedDistByteTypes.Contains(DistByteType))
      {
          return;
      }

      DistByteType  = (supportedDistByteTypes[supportedDistByteTypes.Count - 1]);

      // reset bitmask bytes
      DistDataFrame distDataFrame = mDisturbanceData as DistDataFrame;
      if (distDataFrame != null)
      {
          distDataFrame.UpdateDistByte();
      }
      mHostDistBlock.SetDirtyFlag();
    }

    /// <summary>
    /// Matching is exact against the display strings of the supported types, without trimming;
    /// Unused serves as the not-found marker because no supported list contains it, so unknown text
    /// changes nothing.
    /// </summary>
    public void UpdateDistByteByInputText(string textForUpdate)
    {
      if (textForUpdate == null)
      {
          return;
      }

      DistByteType newType = DistByteType.Unused;
      List<DistByteType> supportedDistByteTypes = GetSupportedByteTypes();
      foreach (DistByteType type in supportedDistByteTypes)
      {
        if (textForUpdate.Equals(GetDistByteTypeAsString(type)))
        {
          newType = type;
          break;
        }
      }
      if (newType == DistByteType.Unused)
      {
        return;
      }

      // update and notify the host if necessary
      if (newType != DistByteType)
      {
        DistByteType = newType;

        // reset bitmask bytes
        DistDataFrame distDataFrame = mDisturbanceData as DistDataFrame;
        if (distDataFrame != null)
        {
          distDataFrame.UpdateDistByte();
        }

        ConfigurationDataChanged();
      }
    }

    /// <summary>
    /// Returns the trimmed None/Any string as is, a valid frame ID reformatted by AppData as a hex
    /// or decimal number, or null when the text is null or names no valid frame on this channel.
    /// </summary>
    public string GetValidIDTextByInputText(string inputText)
    {
      if (inputText == null)
        return null;

      string strID = inputText.Trim();

      // check none/any ID
      if (((DistType == DistEntryType.ResponseDisturbance) ? mHostDistBlock.NoneString : mHostDistBlock.AnyString) == strID)
      {
        return strID;
      }

      // check frame ID
      int frameID = mHostDistBlock.AppData.GetFrameIdFromFrameText(strID, mChannelIndex);
      if (ApplicationData.IsIdValid(frameID))
      {
        return mHostDistBlock.AppData.GetHexDecNumberAsText((uint)frameID);
      }

      return null;
    }

    /// <summary>
    /// Clears all cached names first so that nothing stale survives when the channel or database
    /// changes, then lets the data object and the after-ID resolve again.
    /// </summary>
    public void ResolveEntrySymbolically()
    {
        ResetSymbolicData();
        mDisturbanceData.ResolveSymbolically();
        ResolveSymbolicallyDisturbAfterId();
    }

    private void ResetSymbolicData()
    {
        mDistAfterIdFrameName = "";
        mDisturbanceData.ResetSymbolicData();
    }

    /// <summary>
    /// Only IDs below 0xff on an existing channel are looked up. For response entries the byte
    /// count becomes min(frame size + 1, 9), e.g. a 4-byte frame gives 5 (four data bytes and the
    /// checksum) and an 8-byte frame gives 9; the cast to DistDataFrame holds because
    /// InitializeData always creates one for responses.
    /// </summary>
    private void ResolveSymbolicallyDisturbAfterId()
    {
        bool adjustedDataByteIfNeeded = true;
        ChannelData channelData = mHostDistBlock.AppData.GetChannelData(mChannelIndex);
        if (channelData != null && mDistAfterId < 0xff)
        {
            ILINFrame frame = channelData.GetFrameByID(mDistAfterId);
            if (frame != null)
            {
                mDistAfterIdFrameName = frame.Name;
                UInt32 frameSize = frame.Size;
                if (DistEntryType.ResponseDisturbance == mDisturbanceData.DisturbanceType)
                {
                    DistDataFrame disturbanceData = (DistDataFrame)mDisturbanceData;
                    // ensure that the number of dist bytes covers max. all data fields of the frame plus the checksum
                    disturbanceData.DataBytesCount = Math.Min((int)frameSize + 1, 9); //-V112
                    adjustedDataByteIfNeeded = false;
                }
            }
        }

        // without a known frame, the response disturbance covers 8 data bytes plus the checksum
        if (DistEntryType.ResponseDisturbance == mDisturbanceData.DisturbanceType)
        {
          if (adjustedDataByteIfNeeded)
          {
            DistDataFrame defaultDisturbanceData = (DistDataFrame)mDisturbanceData;
            defaultDisturbanceData.DataBytesCount = 9;
          }
        }
    }


    // Some XL LIN devices require the header disturbance on the SYNC bit to be dominant
    // This method will make the bit dominant if it's not yet done
    public void InitializeInterByteDisturbance()
    {
      // check if this is an interbyte distrubance
      if (!IsInterByteDisturbance())
      {
        return;
      }

      // Any missing piece (non-frame data, empty list, null byte or bit array) quietly leaves the
      // entry unchanged; the host is marked dirty only when the first bit really changes.
      DistDataFrame distData = DisturbanceData as DistDataFrame;
      if (distData == null)
      {
        return;
      }
        
      // it's interbyte so normal byte count should be 1
      if (distData.InterBytes.Count < 1)
      {
        return;
      }
      InterByte   interByte = distData.InterBytes[0];
      if (interByte == null || interByte.BitStates == null)
      {
        return;
      }
      // the inter-byte disturbance for XL hardware should be Dominant
      if (interByte.BitStates[0] != BitState.MakeDominant)
      {
        interByte.BitStates[0] = BitState.MakeDominant;
        mHostDistBlock.SetDirtyFlag();
      }

    }

    // Some XL LIN devices require the header to be disturbed on 0x55 byte
    // This method will make the byte value that if it's not yet done
    public void InitializeHeaderByteValue()
    {
      // check if this is a header disturbance  
      if (DistType != DistEntryType.HeaderDisturbance || DistByteType != DistByteType.Sync)
      {
        return;
      }

      Byte defaultValue = 0x55;

      DistDataFrame distData = DisturbanceData as DistDataFrame;
      if (distData == null)
      {
        return;
      }

      // The index of NormalBytes should be 0
      if (distData.NormalBytes.Count < 1)
      {
        return;
      }
      NormalByte  aNormalByte  = distData.NormalBytes[0];
      if (aNormalByte == null)
      {
        return;
      }
      if (aNormalByte.GetDataByteValue() != defaultValue)
      {
        aNormalByte.SetDataByteValue(defaultValue);
        mHostDistBlock.SetDirtyFlag();
      }

    }

    // Some XL LIN devices require the pid to be disturbed on correct value byte
    // This method will make the byte value if it's not yet done
    public void InitializeResponseByteValue()
    {
        // check if this is a response disturbance   
        if (DistType != DistEntryType.ResponseDisturbance)
        {
            return;
        }

        // The target byte index is shifted by one for inter-byte disturbances, so the gap is
        // described by the byte after it, e.g. InterbyteD1D2 gives 0 + 1 = 1, the D2 value, while
        // D3 gives 2.
        int index = this.DistByteType2ByteIndex();
        index += (this.IsInterByteDisturbance() ? 1 : 0);

        // Computed before the null checks; it comes back 0xff whenever the channel, network info
        // or matching frame cannot be found.
        Byte defaultValue = this.GetInitialDataByteValueByIndex(index);     // Calc value
        
        DistDataFrame distData = this.DisturbanceData as DistDataFrame;
        if (distData == null)
        {
            return;
        }

        // The index of NormalBytes should be 0
        if (distData.NormalBytes.Count < 1)
        {
            return;
        }
        NormalByte aNormalByte = distData.NormalBytes[0];
        if (aNormalByte == null)
        {
            return;
        }
        if (aNormalByte.GetDataByteValue() != defaultValue)
        {
            aNormalByte.SetDataByteValue(defaultValue);
            mHostDistBlock.SetDirtyFlag();
        }
    }
          

    /// <summary>
    /// Returns 0xff for an index outside 0..8 or a missing channel, network info or frame; the
    /// frame is looked up by both after-ID and GetFrameLength, so a length mismatch also yields
    /// 0xff.
    /// </summary>
    public Byte GetInitialDataByteValueByIndex(int index)
    {      
      ChannelData     cd              = mHostDistBlock.AppData.GetChannelData(mChannelIndex);
      ILINNetworkInfo linNetworkInfo  = (cd != null) ? cd.LINNetworkInfo : null;
      ILINFrame       frame           = (cd != null) ? cd.GetFrameByIDAndLength(mDistAfterId, GetFrameLength()) : null;
      if ((index < 0) || (index > 8) || (cd == null) || (linNetworkInfo == null) || (frame == null))
      { 
        return 0xff; 
      }

      Byte[] properFrameData = new Byte[8];
      FillInitialDatafield(frame, properFrameData, cd.BaseProtocolversion);    // compute signal and enumeration data bytes
      // The checksum is computed from the frame ID, size, checksum model and the 8-byte initial
      // data; only frame.Size bytes of it are meaningful.
      Byte Checksum = linNetworkInfo.GetChecksumValue((byte)frame.ID, (ushort)frame.Size, frame.CSModel, new ReadOnlyCollection<Byte>(properFrameData));
        
      // An index equal to the frame size selects the checksum, e.g. size 4 and index 4; smaller
      // indexes return the initial data byte, and indexes between the size and 7 return the unused
      // fill value.
      return (index == frame.Size) ? Checksum : properFrameData[index];        
    }

    const Byte UnusedDataByteValue = 0xff;
    /// <summary>
    /// Fills every byte with the unused value, leaves it that way for the two diagnostic frame IDs,
    /// and otherwise lets each mapped signal write its initial value into the field according to
    /// the protocol version.
    /// </summary>
    static void FillInitialDatafield(ILINFrame frame,  Byte[] dataField, LINBaseProtocolVersion protocolVersion)
    {
      if (frame == null || dataField == null)
      { 
        return; 
      }

      // mark all databytes as unused
      for(int i = 0; i < dataField.Length; i++)
      {
        dataField[i] = UnusedDataByteValue;
      }

      // special assignement for diag IDs: mark all databytes as unused
      if ((0x3C == frame.ID) || (0x3D == frame.ID))
      {
        for(int i = 0; i < dataField.Length; i++)
        {
          dataField[i] = UnusedDataByteValue;
        }
        return; 
      }
        
      foreach(IMappedSignal mappedSignal in frame.MappedSignals)
      {
        DBLibUtils.LinSetSignalInitialValue(dataField, mappedSignal, protocolVersion);
      }
    }

    /// <summary>
    /// Derived from the response byte count, which includes the checksum: DataBytesCount 9 gives 8,
    /// 5 gives 4; bus entries give -1.
    /// </summary>
    public int GetFrameLength()
    {
      int len = -1;
      DistDataFrame distData = mDisturbanceData as DistDataFrame;
      if (distData != null && distData.NormalBytes != null) //-V3080
      {
        len = distData.DataBytesCount - 1;
      }
      return len;
    }

    /// <summary>
    /// Bus entries count as configured with at least one disturbed bit or with -1 (permanent);
    /// frame entries need at least one bit, and response entries must also follow a real frame ID
    /// rather than 0xff.
    /// </summary>
    private bool IsAnyDisturbanceConfigured()
    {
      if (mDisturbanceData == null)
        return false;
      
      int disturbedBitCount = mDisturbanceData.GetDisturbedBitsCount();

      // "permanent" is a valid bit count for Bus disturbances, even if no disturbed bits were configured
      if (DistEntryType.BusDisturbance == DistType)
        return (disturbedBitCount > 0 || -1 == disturbedBitCount);

      // other disturbances need to have at least one configured disturbed bit:
      if (disturbedBitCount <= 0)
      {
        return false;
      }

      // response disturbances need to be linked to a valid frame ID:
      if (DistEntryType.ResponseDisturbance == DistType && 0xff == mDistAfterId)
      {
        return false;
      }

      return true;
    }
    /// <summary>
    /// One slot per AppData channel, slot i standing for channel i + 1; entries whose channel index
    /// lies outside 1..Count are left out rather than causing an index error.
    /// </summary>
    private bool[] GetChannelsWithActivatedDistEntries()
    {
      // create a LUT
      bool[] activatedOnChannels = new bool[mHostDistBlock.AppData.Channels.Count];
      int i;
      for (i = 0; i < activatedOnChannels.Length; ++i) //-V3013
      {
        activatedOnChannels[i] = false;
      }

      // update the LUT
      int chIndex;
      foreach (DistEntryData entry in mHostDistBlock.Entries)
      {
        if (entry.Activated)
        {
          chIndex = entry.ChannelIndex;
          if (chIndex > 0 && chIndex <= activatedOnChannels.Length)
            activatedOnChannels[chIndex - 1] = true;
        }
      }

      return activatedOnChannels;
    }





    /// <summary>
    /// Rejects a non-inter-byte frame disturbance whose first normal byte has more than one
    /// compressed disturbed bit; inter-byte and bus entries always pass.
    /// </summary>
    public bool IsDisturbanceSupportedByXLHW()
    {
      DistDataFrame distDataFrame = DisturbanceData as DistDataFrame;
      if (distDataFrame != null
        && !this.IsInterByteDisturbance()
        && distDataFrame.NormalBytes.Count > 0
        && distDataFrame.NormalBytes[0] != null 
        && distDataFrame.NormalBytes[0].GetCompressedDisturbedBitCount() > 1)
      {
        return false;
      }
      return true;
    }

    /// <summary>
    /// This is the check IsActionEnabled applies: a non-inter-byte frame disturbance fails when its
    /// first normal byte has more than 8 compressed disturbed bits or lacks a one-bit pause between
    /// disturbance positions.
    /// </summary>
    public bool IsDisturbanceSupportedByXLeHW()
    {
        DistDataFrame distDataFrame = DisturbanceData as DistDataFrame;
        if (   distDataFrame != null
            && !this.IsInterByteDisturbance() 
            && distDataFrame.NormalBytes.Count > 0 
            && distDataFrame.NormalBytes[0] != null)
        {
            if (  distDataFrame.NormalBytes[0].GetCompressedDisturbedBitCount() > 8
                || !distDataFrame.NormalBytes[0].IsOneBitTimePauseBetweenEachDisturbancePosition())
            {
                return false;
            }
        }
        return true;
    }


    /// <summary>
    /// True when the level includes recessive, i.e. Recessive or RecessiveAndDominant; Dominant and
    /// any other level give false.
    /// </summary>
    public bool IsRecessiveBitDistRequired()
    {
      switch (mDisturbanceData.GetLevelType())
      {
        case DistLevelType.Dominant:
          return false;
        case DistLevelType.Recessive:
        case DistLevelType.RecessiveAndDominant:
          return true;
      }
      return false;
    }

    public bool IsFrameDisturbance()
    {
      return (DistType == DistEntryType.HeaderDisturbance || DistType == DistEntryType.ResponseDisturbance);
    }
    public bool IsInterByteDisturbance()
    {
      switch (mDistByteType)
      {
        case DistByteType.InterbyteHeader:
        case DistByteType.InterbyteD1D2:
        case DistByteType.InterbyteD2D3:
        case DistByteType.InterbyteD3D4:
        case DistByteType.InterbyteD4D5:
        case DistByteType.InterbyteD5D6:
        case DistByteType.InterbyteD6D7:
        case DistByteType.InterbyteD7D8:
        case DistByteType.InterbyteD8CS:
          return true;
      }
      return false;
    }

    public string GetDistAfterHeaderAsStr()
    {
      return mHostDistBlock.AppData.GetDistAfterHeaderAsStr(mDistAfterIdFrameName, (uint)mDistAfterId, DistType);
    }

    public string GetDistByteAsStr()
    {
      return GetDistByteTypeAsString(mDistByteType);
    }
    /// <summary>
    /// The checksum gap label is built at call time from the current frame length, e.g. length 4
    /// appends "4-CS"; Unused and unknown types give "".
    /// </summary>
    public string GetDistByteTypeAsString(DistByteType type)
    {
      switch (type)
      {
        case DistByteType.Sync:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_SYNC;
        case DistByteType.InterbyteHeader:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_HEADER;
        case DistByteType.PID:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_PID;
        case DistByteType.D1:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D1;
        case DistByteType.InterbyteD1D2:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D1_D2;
        case DistByteType.D2:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D2;
        case DistByteType.InterbyteD2D3:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D2_D3;
        case DistByteType.D3:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D3;
        case DistByteType.InterbyteD3D4:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D3_D4;
        case DistByteType.D4:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D4;
        case DistByteType.InterbyteD4D5:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D4_D5;
        case DistByteType.D5:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D5;
        case DistByteType.InterbyteD5D6:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D5_D6;
        case DistByteType.D6:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D6;
        case DistByteType.InterbyteD6D7:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D6_D7;
        case DistByteType.D7:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D7;
        case DistByteType.InterbyteD7D8:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D7_D8;
        case DistByteType.D8:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_D8;
        case DistByteType.InterbyteD8CS:
          {
            int length = GetFrameLength();
            return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_IB_D8_CS + length + "-CS";
          }
        case DistByteType.CS:
          return Strings.STR_ENTRY_COL_DISTURBANCE_BYTE_CS;
      }

      return "";
    }

    public string GetTypeAsStr()
    {
      return GetDisturbanceEntryTypeAsString(DistType);
    }
    static string GetDisturbanceEntryTypeAsString(DistEntryType type)
    {
      switch (type)
      {
        case DistEntryType.HeaderDisturbance:
          return Strings.STR_ENTRY_COL_DISTURBANCE_TYPE_HEADER;
        case DistEntryType.ResponseDisturbance:
          return Strings.STR_ENTRY_COL_DISTURBANCE_TYPE_RESPONSE;
        case DistEntryType.BusDisturbance:
          return Strings.STR_ENTRY_COL_DISTURBANCE_TYPE_BUS;
      }
      return "";
    }

    public string GetLevelAsStr()
    {
      switch (mDisturbanceData.GetLevelType())
      {
        case DistLevelType.Dominant:
          return Strings.STR_ENTRY_COL_DISTURBANCE_LEVEL_DOM;
        case DistLevelType.Recessive:
          return Strings.STR_ENTRY_COL_DISTURBANCE_LEVEL_REC;
        case DistLevelType.RecessiveAndDominant:
          return Strings.STR_ENTRY_COL_DISTURBANCE_LEVEL_DOM_REC;
      }
      return Strings.STR_ENTRY_COL_DISTURBANCE_LEVEL_NONE;
    }
    /// <summary>
    /// -1 reads as permanent only for bus entries; for other types it falls through to the
    /// multiple-bits text, as does any count above 1.
    /// </summary>
    public string GetBitsCountAsStr()
    {
      int disturbedBitsCount = mDisturbanceData.GetDisturbedBitsCount();

      if (-1 == disturbedBitsCount && DistType == DistEntryType.BusDisturbance)
        return Strings.STR_ENTRY_COL_DISTURBANCE_LENGTH_PERMANENT;
      if (disturbedBitsCount == 0)
        return Strings.STR_ENTRY_COL_DISTURBANCE_LENGTH_NONE;
      if (1 == disturbedBitsCount)
        return Strings.STR_ENTRY_COL_DISTURBANCE_LENGTH_SINGLE;
      return Strings.STR_ENTRY_COL_DISTURBANCE_LENGTH_MULTIPLE;
    }

    // Number of executions: entry is ignored for all disturbances except a frame disturbance!

    public int GetExecutionsCountFromText(string text)
    {
      // The fallback is the frame's current execution count, or 1 for bus entries; empty text and
      // text that does not parse as an unsigned number (e.g. "-3" or "abc") both return it.
      uint defaultValue = 1;

      DistDataFrame distDataFrame = mDisturbanceData as DistDataFrame;
      if (distDataFrame != null)
      {
        defaultValue = (uint)distDataFrame.Executions;
      }

      // the text may be empty
      if (String.IsNullOrEmpty(text))
      {
        return (int)defaultValue;
      }

      string trimmedText = text.Trim();
      uint numberOfExecs;
      bool success = UInt32.TryParse(trimmedText, out numberOfExecs);
      if (success)
      {
        return (int)numberOfExecs;
      }
      return (int)defaultValue;
    }

    /// <summary>
    /// Header entries always offer Sync, the header gap and PID; response entries offer D1..Dn with
    /// the gaps between them for frame length n, capped at D8, followed by the checksum gap and CS,
    /// e.g. length 3 gives D1, D1D2, D2, D2D3, D3, D8CS, CS; bus entries get an empty list.
    /// </summary>
    public List<DistByteType> GetSupportedByteTypes()
    {
      List<DistByteType> supportedTypes = new List<DistByteType>();
      switch (DistType)
      {
        case DistEntryType.HeaderDisturbance:
          supportedTypes.Add(DistByteType.Sync);
          supportedTypes.Add(DistByteType.InterbyteHeader);
          supportedTypes.Add(DistByteType.PID);
          break;
        case DistEntryType.ResponseDisturbance:
            {
                int length = GetFrameLength();
                if (length > 0)
                {
                    supportedTypes.Add(DistByteType.D1);
                    if (length > 1)
                    {
                        supportedTypes.Add(DistByteType.InterbyteD1D2);
                        supportedTypes.Add(DistByteType.D2);
                        if (length > 2)
                        {
                            supportedTypes.Add(DistByteType.InterbyteD2D3);
                            supportedTypes.Add(DistByteType.D3);
                            if (length > 3)
                            {
                                supportedTypes.Add(DistByteType.InterbyteD3D4);
                                supportedTypes.Add(DistByteType.D4);
                                if (length > 4)
                                {
                                    supportedTypes.Add(DistByteType.InterbyteD4D5);
                                    supportedTypes.Add(DistByteType.D5);
                                    if (length > 5)
                                    {
                                        supportedTypes.Add(DistByteType.InterbyteD5D6);
                                        supportedTypes.Add(DistByteType.D6);
                                        if (length > 6)
                                        {
                                            supportedTypes.Add(DistByteType.InterbyteD6D7);
                                            supportedTypes.Add(DistByteType.D7);
                                            if (length > 7)
                                            {
                                                supportedTypes.Add(DistByteType.InterbyteD7D8);
                                                supportedTypes.Add(DistByteType.D8);
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Added regardless of length, so the response list ends with CS even when the
                // length is unknown (-1) or 0.
                supportedTypes.Add(DistByteType.InterbyteD8CS);
                supportedTypes.Add(DistByteType.CS);
            }
         break;
      }
      return supportedTypes;
    }

    /// <summary>
    /// Zero-based index of the byte a type disturbs: header Sync and the header gap give 0 and PID
    /// gives 1; Dn and the gap after it give n - 1; the checksum gap gives length - 1 and CS gives
    /// the length, e.g. 3 and 4 for a 4-byte frame; Unused gives 0.
    /// </summary>
    public int DistByteType2ByteIndex()
    {
      switch (mDistByteType)
      {
        case DistByteType.Sync: return 0;
        case DistByteType.InterbyteHeader: return 0;            
        case DistByteType.PID: return 1;
        case DistByteType.D1: return 0;
        case DistByteType.InterbyteD1D2: return 0;
        case DistByteType.D2: return 1;
        case DistByteType.InterbyteD2D3: return 1;
        case DistByteType.D3: return 2;
        case DistByteType.InterbyteD3D4: return 2;
        case DistByteType.D4: return 3;
        case DistByteType.InterbyteD4D5: return 3;
        case DistByteType.D5: return 4;
        case DistByteType.InterbyteD5D6: return 4;
        case DistByteType.D6: return 5;
        case DistByteType.InterbyteD6D7: return 5;
        case DistByteType.D7: return 6;
        case DistByteType.InterbyteD7D8: return 6;
        case DistByteType.D8: return 7;
        case DistByteType.InterbyteD8CS:
          {
            int len = GetFrameLength();
            return len - 1;
          }
        case DistByteType.CS:
          {
            int len = GetFrameLength();
            return len;
          }
      }

      return 0;
    }
    #endregion

  } // class DistEntryData
}
