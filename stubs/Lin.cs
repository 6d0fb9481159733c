// Stand-in for the host's LIN API (not the real host): the network information of a channel with
// the LIN checksum, and the RT transmitter, which prints each disturbance call it gets.
using System;
using System.Collections.ObjectModel;
using Vector.COMdbLib;

namespace Vector.CANalyzer.LIN
{
    public enum LINBaseProtocolVersion { LIN_1_3, LIN_2_0, LIN_2_1, LIN_2_2 }

    public interface ILINApplication
    {
        ILINNetworkInfo GetLinNetworkInfo(uint channel);
        LinRtTransmitter LinRtTransmitter { get; }
    }

    public interface ILINNetworkInfo
    {
        LINBaseProtocolVersion GetProtocolVersion();
        bool IsDisturbanceSupportedByHardware();
        byte GetChecksumValue(byte id, ushort size, LINChecksumModel checksumModel, ReadOnlyCollection<byte> data);
    }

    public class LINNetworkInfo : ILINNetworkInfo
    {
        public LINBaseProtocolVersion ProtocolVersion { get; set; } = LINBaseProtocolVersion.LIN_2_1;
        public bool DisturbanceSupported { get; set; } = true;

        public LINBaseProtocolVersion GetProtocolVersion()
        {
            return ProtocolVersion;
        }

        public bool IsDisturbanceSupportedByHardware()
        {
            return DisturbanceSupported;
        }

        /// <summary>
        /// The classic checksum covers the first size data bytes, the enhanced one the protected id
        /// too: added with each carry folded back in, then inverted.
        /// </summary>
        public byte GetChecksumValue(byte id, ushort size, LINChecksumModel checksumModel, ReadOnlyCollection<byte> data)
        {
            int sum = (checksumModel == LINChecksumModel.Enhanced) ? ProtectedId(id) : 0;
            for (int i = 0; i < size; i++)
            {
                sum += data[i];
                if (sum > 0xFF)
                {
                    sum -= 0xFF;
                }
            }
            return (byte)~sum;
        }

        private static int ProtectedId(byte id)
        {
            int p0 = (id ^ (id >> 1) ^ (id >> 2) ^ (id >> 4)) & 1;
            int p1 = ~((id >> 1) ^ (id >> 3) ^ (id >> 4) ^ (id >> 5)) & 1;
            return (id & 0x3F) | (p0 << 6) | (p1 << 7);
        }
    }

    public class LinRtTransmitter
    {
        public void StartDisturbance(ushort channel, uint lengthInBits, uint level)
        {
            Console.WriteLine("RT transmitter: StartDisturbance channel={0} length={1} level={2}", channel, lengthInBits, level);
        }

        public void StopDisturbance(ushort channel)
        {
            Console.WriteLine("RT transmitter: StopDisturbance channel={0}", channel);
        }

        public void SetRespDisturbance(ushort channel, byte frameId, uint lengthInBits, uint level, uint reserved)
        {
            Console.WriteLine("RT transmitter: SetRespDisturbance channel={0} id=0x{1:X2} length={2} level={3} reserved={4}", channel, frameId, lengthInBits, level, reserved);
        }

        public void ResetRespDisturbance(ushort channel, byte frameId)
        {
            Console.WriteLine("RT transmitter: ResetRespDisturbance channel={0} id=0x{1:X2}", channel, frameId);
        }

        /// <summary>
        /// Disturbs the bits of one header or response byte (bit masks: the byte's start, data and
        /// stop bits from bit 0, the interbyte space next to it from bit 10).
        /// </summary>
        public void SetFrameDisturbance(ushort channel, byte frameId, byte byteIndex, bool interByteSpace, uint dominantMask, uint recessiveMask, uint executions)
        {
            Console.WriteLine("RT transmitter: SetFrameDisturbance channel={0} id=0x{1:X2} byte={2} interbyte={3} dominant=0x{4:X7} recessive=0x{5:X7} executions={6}",
                channel, frameId, byteIndex, interByteSpace, dominantMask, recessiveMask, executions);
        }
    }
}
