/*
 * Caches per-channel LIN state for a 1-based channel index. The constructor calls Initialize at
 * once. Initialize reads the network info from the application, reads the bus from the database
 * manager, and gets the network name and the master-simulation flag from the simulation setup. The
 * owner calls OnMeasurementStart and OnMeasurementStop to refresh the runtime flags: master
 * simulated, hardware disturbance support, active disturbance and enabled. Frame lookups by name,
 * ID or ID plus length all go through the database bus and return null when it is missing. Static
 * helpers convert between six-bit frame IDs and protected IDs that carry two parity bits in bits 6
 * and 7.
 */
using System;
using Vector.CANalyzer;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.LIN;
using Vector.COMdbLib;
using Vector.CANoe.Simulation;

namespace Vector.CANoe.LIN.DisturbanceBlock
{
    /// <summary>
    /// Class contains important channel data
    /// </summary>
    internal class ChannelData
    {
        /// <summary>
        /// The 1-based channel number, passed to the application as uint and to the database and
        /// simulation setup as ushort.
        /// </summary>
        private int mIndex = 1;
        private Vector.CANalyzer.IApplication mAppObject = null;
        private DBLibManager mDBLibMan = null;
        private ILINBus mLinBus;
        private ILINNetworkInfo mLinNetworkInfo;
        private string mNetworkName = "";
        private bool mEnabled = true;
        private bool mIsMasterNodeSimulated = false;
        private LINBaseProtocolVersion mBaseProtocolVersion;

        /// <summary>
        /// Six-bit LIN frame ID limit (0x3F). It is both the valid upper bound and the bit mask
        /// PID2FrameId uses to strip the parity bits.
        /// </summary>
        public const int kMaxFrameId = 63;

        /// <summary>
        /// The channel index.
        /// </summary>
        public int Index
        {
            get { return mIndex; }
        }

        public ILINNetworkInfo LINNetworkInfo
        {
            get
            {
                // Throws instead of returning null, so callers never have to null-check the
                // result.
                if (mLinNetworkInfo == null)
                {
                    throw (new InvalidOperationException("ChannelData.mLinNetworkInfo == null"));
                }
                return mLinNetworkInfo;
            }
        }

        public ILINBus LINBus
        {
            get { return mLinBus; }
        }

        /// <summary>
        /// The CANdb network name that's connected to the channel.
        /// </summary>
        public string NetworkName
        {
            get { return mNetworkName; }
        }

        /// <summary>
        /// Indicates if the channel is enabled or disabled.
        /// </summary>
        public bool Enabled
        {
            get { return mEnabled; }
        }

        public bool IsMasterNodeSimulated
        {
            get { return mIsMasterNodeSimulated; }
        }

        public LINBaseProtocolVersion BaseProtocolversion
        {
            get { return mBaseProtocolVersion; }
        }

        private bool mActiveDisturbance = false;

        public bool ActiveDisturbance
        {
            get { return mActiveDisturbance; }
            set { mActiveDisturbance = value; }
        }

        /// <summary>
        /// Set only by OnMeasurementStart and OnMeasurementStop, so it stays false until the first
        /// of them runs.
        /// </summary>
        public bool IsDisturbanceSupportedByHardware { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        public ChannelData(Vector.CANalyzer.IApplication appObject, DBLibManager dbLibMan, int index)
        {
            mAppObject = appObject;
            mDBLibMan = dbLibMan;
            mIndex = index;
            Initialize();
        }

        /// <summary>
        /// Initialize all the runtime channel data structures.
        /// </summary>
        private void Initialize()
        {
            // The application object must implement ILINApplication, because the cast result is
            // dereferenced without a check; ApplicationData.UpdateChannelsData tests this before
            // it creates any ChannelData.
            ILINApplication linApp = mAppObject as ILINApplication;
            mLinNetworkInfo = linApp.GetLinNetworkInfo((uint)mIndex);
            mLinBus = mDBLibMan.GetLINNetworkForChannel((ushort)mIndex);
            mIsMasterNodeSimulated = IsMasterSimulated(mLinBus);
            mNetworkName = GetNetworkName();
            // Relies on the network info fetched above; if the application returned null there,
            // this line throws.
            mBaseProtocolVersion = mLinNetworkInfo.GetProtocolVersion();
            mEnabled = true;
        }

        /// <summary>
        /// Gets the network name of the channel.
        /// </summary>
        /// <returns></returns>
        private string GetNetworkName()
        {
            // Each step is null-guarded, so a missing setup or LIN bus yields an empty name, which
            // ApplicationData.GetChannelAsStr treats as "no network name".
            IApplication appObject = mAppObject as IApplication;
            Vector.CANoe.Simulation.ISetup SimSetup = (appObject != null) ? appObject.SimulationSetup : null;
            Vector.CANoe.Simulation.IBus bus = (SimSetup != null) ? SimSetup.GetBus(BusType.BUS_LIN, (ushort)mIndex) : null;
            if (bus == null)
            {
                return ("");
            }
            return (bus.Name);
        }

        /// <summary>
        /// The method is called if the measurement starts.
        /// </summary>
        public void OnMeasurementStart()
        {
            // Re-evaluated at start because bus and node activation can change between
            // measurements. mEnabled follows bus.Active only when the simulation bus is found;
            // otherwise it keeps its previous value.
            mIsMasterNodeSimulated = IsMasterSimulated(mLinBus);
            IsDisturbanceSupportedByHardware = mLinNetworkInfo.IsDisturbanceSupportedByHardware();
            mActiveDisturbance = false;
            IApplication appObject = mAppObject as IApplication;
            if (appObject != null)
            {
                Vector.CANoe.Simulation.IBus bus = appObject.SimulationSetup.GetBus(BusType.BUS_LIN, (ushort)mIndex);
                if (bus != null)
                {
                    mEnabled = bus.Active;
                }
            }
        }

        /// <summary>
        /// The method is called if the measurement stops.
        /// </summary>
        public void OnMeasurementStop()
        {
            // After a measurement the master is no longer treated as simulated and the channel
            // reverts to enabled.
            mIsMasterNodeSimulated = false;
            IsDisturbanceSupportedByHardware = mLinNetworkInfo.IsDisturbanceSupportedByHardware();
            mActiveDisturbance = false;
            mEnabled = true;
        }

        public ILINFrame GetFrameByName(string frameName)
        {
            if (mLinBus == null)
            {
                return null;
            }
            // The `as` cast makes a name that resolves to a non-LIN frame or PDU return null, the
            // same as an unknown name.
            return mLinBus.FrameOrPDUs.GetFrameOrPDUByName(frameName) as ILINFrame;
        }

        public ILINFrame GetFrameByID(int frameId)
        {
            if (mLinBus == null)
            {
                return null;
            }
            return mLinBus.LINFrames.GetLINFrameByID((UInt32)frameId);
        }

        public ILINFrame GetFrameByIDAndLength(int frameId, int frameLength)
        {
            if (mLinBus == null)
            {
                return null;
            }

            // Linear scan that needs both ID and byte count to match; the first match wins. A
            // match that is not an ILINFrame yields null.
            foreach (IFrameOrPDU frame in mLinBus.FrameOrPDUs)
            {
                if ((frame.ID == frameId) && (frame.Bytecount == frameLength))
                {
                    return frame as ILINFrame;
                }
            }
            return null;
        }

        private bool IsMasterSimulated(ILINBus linBus)
        {
            IApplication appObject = mAppObject as IApplication;
            Vector.CANoe.Simulation.ISetup setup = (appObject == null) ? null : appObject.SimulationSetup;
            Vector.CANoe.Simulation.IBus bus = (setup == null) ? null : setup.GetBus(BusType.BUS_LIN, (ushort)mIndex);
            // The master can only count as simulated when the channel has both a database bus and
            // an active simulation bus.
            if ((linBus == null) || (bus == null) || !bus.Active)
            {
                return false;
            }

            if ((linBus.LINMasterNode == null) || string.IsNullOrEmpty(linBus.LINMasterNode.Name))
                return false;

            string masterNodeName = linBus.LINMasterNode.Name;
            // Only active simulation nodes count. Each node is mapped by name to a database node,
            // whose name is then compared case-insensitively with the database master's name.
            foreach (Vector.CANoe.Simulation.INode node in bus.Nodes)
            {
                if (node.Active)
                {
                    var o = linBus.Nodes.GetNodeByName(node.Name);
                    if (o != null && !string.IsNullOrEmpty(o.Name) &&
                        o.Name.Equals(masterNodeName, StringComparison.CurrentCultureIgnoreCase))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check if the given PID is valid.
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public static bool IsPIDValid(int PID)
        {
            // Round-trip check: strip to the six ID bits, rebuild the PID and compare. For 0x80
            // the ID is 0, which rebuilds to 0x80, so it is valid. For 0x00 the rebuild gives
            // 0x80, so it is invalid. Values above 255 never match.
            byte frameId = PID2FrameId(PID);
            byte parity = FrameId2PID(frameId);
            return parity == PID;
        }

        /// <summary>
        /// Get the frame ID out of the PID.
        /// </summary>
        /// <param name="PID"></param>
        /// <returns></returns>
        public static byte PID2FrameId(int PID)
        {
            // The byte cast drops anything above 8 bits, then the mask keeps bits 0 to 5.
            byte framePid = (byte)PID;
            return (byte)(framePid & kMaxFrameId);
        }

        /// <summary>
        /// Method calculates the LIN PID by using the frame ID as input.
        /// </summary>
        /// <param name="frameId"></param>
        /// <returns></returns>
        public static byte FrameId2PID(int frameId)
        {
            // Values outside 0..63 come back unchanged but truncated to a byte, e.g. 300 becomes
            // 44, with no parity added.
            if ((frameId > kMaxFrameId) || (frameId < 0))
            {
                // out of value range
                return (byte)frameId;
            }

            byte pid = (byte)frameId;
            // The ID occupies bits 0 to 5, so ORing adds the parity in bits 6 and 7 without
            // touching the ID.
            byte parity = (byte)FrameId2ParityAsMSB(frameId);
            parity |= pid;
            return parity;
        }

        /// <summary>
        /// Get the parity of the frame ID.
        /// </summary>
        /// <param name="frameId"></param>
        private static int FrameId2ParityAsMSB(int frameId)
        {
            byte id = (byte)frameId;
            // P0 is the XOR of ID bits 0, 1, 2 and 4, placed at 0x40 when odd. For 0x3D the bits
            // sum to 3, so P0 is set.
            int p0 = ((id & 0x01) == 0) ? 0 : 1;
            int p1 = ((id & 0x02) == 0) ? 0 : 1;
            int p2 = ((id & 0x04) == 0) ? 0 : 1;
            int p3 = ((id & 0x10) == 0) ? 0 : 1;
            int pidParity0 = (((p0 + p1 + p2 + p3) % 2) == 1) ? 0x40 : 0;

            // P1 is the inverted XOR of ID bits 1, 3, 4 and 5, placed at 0x80 when the sum is
            // even. For 0x3D the sum is 3, so P1 is clear, and FrameId2PID returns 0x7D.
            p0 = ((id & 0x02) == 0) ? 0 : 1;
            p1 = ((id & 0x08) == 0) ? 0 : 1;
            p2 = ((id & 0x10) == 0) ? 0 : 1;
            p3 = ((id & 0x20) == 0) ? 0 : 1;
            int pidParity1 = (((p0 + p1 + p2 + p3) % 2) == 1) ? 0 : 0x80;
            return (pidParity0 | pidParity1);
        }
    }
}
