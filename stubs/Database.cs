// Stand-in for the host's LIN database library (not the real one): a database that its caller
// builds in code, with frames, signals and nodes per channel.
using System.Collections.Generic;
using Vector.CANalyzer.LIN;
using Vector.COMdbLib;

namespace Vector.COMdbLib
{
    public enum LINChecksumModel { Classic, Enhanced }

    public interface IStructDef
    {
        string Name { get; }
    }

    public interface IFrameOrPDU : IStructDef
    {
        uint ID { get; }
        uint Bytecount { get; }
    }

    public interface ILINFrame : IFrameOrPDU
    {
        uint Size { get; }
        LINChecksumModel CSModel { get; }
        IEnumerable<IMappedSignal> MappedSignals { get; }
    }

    public interface IMappedSignal
    {
        int StartBit { get; }
        int Length { get; }
        ulong InitialValue { get; }
    }

    public interface ILINBus
    {
        FrameCollection LINFrames { get; }
        FrameCollection FrameOrPDUs { get; }
        NodeCollection Nodes { get; }
        LINNode LINMasterNode { get; }
    }

    public class LINBus : ILINBus
    {
        public FrameCollection LINFrames { get; } = new FrameCollection();
        public FrameCollection FrameOrPDUs { get { return LINFrames; } }
        public NodeCollection Nodes { get; } = new NodeCollection();
        public LINNode LINMasterNode { get; set; }
    }

    public class LINFrame : ILINFrame
    {
        public LINFrame(string name, uint id, uint size, LINChecksumModel checksumModel, params IMappedSignal[] signals)
        {
            Name = name;
            ID = id;
            Size = size;
            CSModel = checksumModel;
            MappedSignals = signals;
        }

        public string Name { get; }
        public uint ID { get; }
        public uint Size { get; }
        public uint Bytecount { get { return Size; } }
        public LINChecksumModel CSModel { get; }
        public IEnumerable<IMappedSignal> MappedSignals { get; }
    }

    public class MappedSignal : IMappedSignal
    {
        public MappedSignal(int startBit, int length, ulong initialValue)
        {
            StartBit = startBit;
            Length = length;
            InitialValue = initialValue;
        }

        public int StartBit { get; }
        public int Length { get; }
        public ulong InitialValue { get; }
    }

    public class LINNode
    {
        public string Name { get; set; }
    }

    public class FrameCollection : List<ILINFrame>
    {
        public ILINFrame GetLINFrameByID(uint id)
        {
            return Find(frame => frame.ID == id);
        }

        public IFrameOrPDU GetFrameOrPDUByName(string name)
        {
            return Find(frame => frame.Name == name);
        }
    }

    public class NodeCollection : List<LINNode>
    {
        public LINNode GetNodeByName(string name)
        {
            return Find(node => node.Name == name);
        }
    }
}

namespace Vector.CANalyzer.DatabaseUtils
{
    public class DBLibManager
    {
        /// <summary>
        /// The LIN network of each channel, by channel number.
        /// </summary>
        public Dictionary<ushort, ILINBus> LINNetworks { get; } = new Dictionary<ushort, ILINBus>();

        public ILINBus GetLINNetworkForChannel(ushort channel)
        {
            ILINBus bus;
            return LINNetworks.TryGetValue(channel, out bus) ? bus : null;
        }
    }

    public static class DBLibUtils
    {
        /// <summary>
        /// Writes the signal's initial value into the data bytes, least significant bit first from
        /// its start bit.
        /// </summary>
        public static void LinSetSignalInitialValue(byte[] data, IMappedSignal signal, LINBaseProtocolVersion protocolVersion)
        {
            for (int i = 0; i < signal.Length && (signal.StartBit + i) / 8 < data.Length; i++)
            {
                int bit = signal.StartBit + i;
                byte mask = (byte)(1 << (bit % 8));
                if (((signal.InitialValue >> i) & 1) != 0)
                {
                    data[bit / 8] |= mask;
                }
                else
                {
                    data[bit / 8] &= (byte)~mask;
                }
            }
        }
    }
}
