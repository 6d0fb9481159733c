// Example host: does the host application's part with the stand-in host of stubs/. It loads the
// block, loads the configuration file named on the command line if it exists, saves it when the
// block's window closes, and starts and stops the measurement.
using System;
using System.IO;
using System.Windows.Forms;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.Serialization;
using Vector.CANoe;
using Vector.CANoe.LIN.DisturbanceBlock;
using Vector.CANoe.Simulation;
using Vector.COMdbLib;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        // The configuration path is the first command-line argument, or a fixed file name relative
        // to the working directory.
        string configFile = (args.Length > 0) ? args[0] : "disturbance-block.cfg";

        HostApplication host = new HostApplication();
        // Two LIN channels are configured, matching the loop below, which fills channel numbers 1
        // and 2 in both the database and the simulation setup.
        host.Configuration.LinChannelCount = 2;
        DBLibManager database = new DBLibManager();
        for (ushort channel = 1; channel <= 2; channel++)
        {
            LINBus network = new LINBus();
            network.LINMasterNode = new LINNode { Name = "Master" };
            network.Nodes.Add(network.LINMasterNode);
            network.Nodes.Add(new LINNode { Name = "Slave" + channel });
            network.LINFrames.Add(new LINFrame("MasterCmd", 0x10, 2, LINChecksumModel.Enhanced, new MappedSignal(0, 8, 0x01), new MappedSignal(8, 8, 0x80)));
            network.LINFrames.Add(new LINFrame("SlaveStatus", 0x21, 4, LINChecksumModel.Enhanced, new MappedSignal(0, 16, 0x1234), new MappedSignal(16, 4, 0x5)));
            // Each channel gets the same four frames, and the last one is created without any
            // signals.
            network.LINFrames.Add(new LINFrame("SlaveData", 0x30, 8, LINChecksumModel.Classic, new MappedSignal(0, 32, 0xCAFE)));
            network.LINFrames.Add(new LINFrame("MasterReq", 0x3C, 8, LINChecksumModel.Classic));
            database.LINNetworks[channel] = network;

            // Channel 1 is named Body and channel 2 Comfort, and each bus holds a node named
            // Master like the LIN network's master node.
            Bus bus = new Bus { Name = (channel == 1) ? "Body" : "Comfort" };
            bus.Nodes.Add(new Node { Name = "Master" });
            ((Setup)host.SimulationSetup).LinBuses[channel] = bus;
        }

        // The constructor immediately resolves the block data against the channels and the
        // database and shows the block's window, so both must be filled in first.
        DisturbanceBlockComponent block = new DisturbanceBlockComponent(host, database, true);
        // With no file, the block keeps its new default data, and the file is first written when
        // the block's window closes.
        if (File.Exists(configFile))
        {
            using (FileStream stream = File.OpenRead(configFile))
            {
                // Load closes the window the constructor opened and shows a new one for the loaded
                // data.
                block.Load(stream);
            }
        }

        Form hostWindow = new Form { Text = "Example host", ClientSize = new System.Drawing.Size(260, 50), StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(1000, 0) };
        Button start = new Button { Text = "Start", Left = 10, Top = 12 };
        // Stop starts disabled, and each click swaps the two buttons, so start and stop always
        // alternate.
        Button stop = new Button { Text = "Stop", Left = 100, Top = 12, Enabled = false };
        start.Click += delegate { block.OnMeasurementStart(); start.Enabled = false; stop.Enabled = true; };
        stop.Click += delegate { block.OnMeasurementStop(); start.Enabled = true; stop.Enabled = false; };
        hostWindow.Controls.Add(start);
        hostWindow.Controls.Add(stop);
        // The handler is attached only after Load, because Load replaces the window. A handler on
        // the first window would run when Load closes it, saving the file and closing the host
        // window.
        block.Window.FormClosed += delegate
        {
            using (FileStream stream = File.Create(configFile))
            {
                block.Save(stream, SerializationVersion.MakeVersion(4, 9, 0));
            }
            // Closing the host window ends Application.Run and with it the program.
            hostWindow.Close();
        };
        // The block's window is already shown without being modal, so this message loop serves
        // both windows.
        Application.Run(hostWindow);
    }
}
