// Stand-in for the host's simulation setup (not the real host): buses by channel, with their
// network names and nodes, as the caller sets them.
using System.Collections.Generic;
using Vector.CANalyzer;

namespace Vector.CANoe.Simulation
{
    public interface ISetup
    {
        IBus GetBus(BusType busType, ushort channel);
    }

    public interface IBus
    {
        string Name { get; }
        bool Active { get; }
        IList<INode> Nodes { get; }
    }

    public interface INode
    {
        string Name { get; }
        bool Active { get; }
    }

    public class Setup : ISetup
    {
        public Dictionary<ushort, Bus> LinBuses { get; } = new Dictionary<ushort, Bus>();

        public IBus GetBus(BusType busType, ushort channel)
        {
            Bus bus;
            return LinBuses.TryGetValue(channel, out bus) ? bus : null;
        }
    }

    public class Bus : IBus
    {
        public string Name { get; set; }
        public bool Active { get; set; } = true;
        public IList<INode> Nodes { get; } = new List<INode>();
    }

    public class Node : INode
    {
        public string Name { get; set; }
        public bool Active { get; set; } = true;
    }
}
