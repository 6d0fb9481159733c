// Stand-in for the host application (not the real host): it holds what its caller sets and prints
// what reaches it. Neither edition flag is set unless a test's own call sets one.
using System;
using System.Collections.Generic;
using Vector.CANalyzer;
using Vector.CANalyzer.LIN;
using Vector.CANoe.Simulation;

namespace Vector.CANoe
{
    public interface IApplication
    {
        bool IsCANoePro { get; }
        bool IsCANoeRun { get; }
        ISetup SimulationSetup { get; }
    }

    public class HostApplication : Vector.CANalyzer.IApplication, IApplication, ILINApplication
    {
        public Options Options { get; } = new Options();
        public Configuration Configuration { get; } = new Configuration();
        public IWriteWindow WriteWindow { get; } = new WriteWindow();
        public bool IsCANoePro { get; set; }
        public bool IsCANoeRun { get; set; }
        public ISetup SimulationSetup { get; } = new Setup();
        public LinRtTransmitter LinRtTransmitter { get; } = new LinRtTransmitter();

        /// <summary>
        /// The network information of each LIN channel; a channel not listed gets the defaults.
        /// </summary>
        public Dictionary<uint, LINNetworkInfo> NetworkInfos { get; } = new Dictionary<uint, LINNetworkInfo>();

        public ILINNetworkInfo GetLinNetworkInfo(uint channel)
        {
            LINNetworkInfo info;
            if (!NetworkInfos.TryGetValue(channel, out info))
            {
                info = new LINNetworkInfo();
                NetworkInfos[channel] = info;
            }
            return info;
        }

        public void ShowHelp(int topicId)
        {
            Console.WriteLine("Help topic: " + topicId);
        }
    }
}
