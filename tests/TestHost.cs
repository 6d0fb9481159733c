/*
 * Hosts the block under test and records the text it prints to the console. The constructor
 * redirects console output and builds two LIN channels with identical frames and the bus names
 * Body and Comfort. Start must run before any member that reaches the form, grid or data, because
 * those members go through Block.Window. The remaining helpers find an entry's grid row through
 * its Tag and act on it, either by writing cell values or by calling the controls' protected
 * handlers through reflection. Dispose closes the window and restores the console.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Vector.CANalyzer.DatabaseUtils;
using Vector.CANalyzer.Serialization;
using Vector.CANoe;
using Vector.CANoe.Simulation;
using Vector.COMdbLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Vector.CANoe.LIN.DisturbanceBlock.Tests
{
    /// <summary>
    /// The stand-in host with two LIN channels and a small database, the block loaded into it, and
    /// what the host printed.
    /// </summary>
    public class TestHost : IDisposable
    {
        /// <summary>
        /// The same options object is read by the block, so tests that change hexadecimal display
        /// or real mode change what the block sees.
        /// </summary>
        public readonly HostApplication Host = new HostApplication();
        public readonly DBLibManager Database = new DBLibManager();
        /// <summary>
        /// Console.SetOut is process-wide, which is one reason tests in this assembly run one at a
        /// time.
        /// </summary>
        private readonly StringWriter mOutput = new StringWriter();
        private readonly TextWriter mOldOutput = Console.Out;
        internal DisturbanceBlockComponent Block;

        public TestHost()
        {
            Console.SetOut(mOutput);
            Host.Configuration.LinChannelCount = 2;
            for (ushort channel = 1; channel <= 2; channel++)
            {
                // Each frame is given its name, id, data length, checksum model and mapped
                // signals. Motor's second signal covers bits 8 to 23 with 0x1234.
                LINBus network = new LINBus { LINMasterNode = new LINNode { Name = "Master" } };
                network.Nodes.Add(network.LINMasterNode);
                network.LINFrames.Add(new LINFrame("Motor", 0x12, 4, LINChecksumModel.Enhanced, new MappedSignal(0, 8, 0x5A), new MappedSignal(8, 16, 0x1234)));
                network.LINFrames.Add(new LINFrame("Light", 0x05, 2, LINChecksumModel.Classic, new MappedSignal(0, 4, 0x3)));
                network.LINFrames.Add(new LINFrame("Diag", 0x3C, 8, LINChecksumModel.Classic, new MappedSignal(0, 8, 0x11)));
                Database.LINNetworks[channel] = network;
                ((Setup)Host.SimulationSetup).LinBuses[channel] = new Bus { Name = (channel == 1) ? "Body" : "Comfort" };
            }
        }

        /// <summary>
        /// Loads the block; configurationAllowed sets the edition flag the way the host would.
        /// </summary>
        internal DisturbanceBlockComponent Start(bool configurationAllowed = true)
        {
            // The edition flag is set before the block is created.
            Host.IsCANoePro = configurationAllowed;
            Block = new DisturbanceBlockComponent(Host, Database, true);
            return Block;
        }

        internal MainForm Form { get { return (MainForm)Block.Window; } }
        internal EntriesGrid Grid { get { return Form.mEntriesGrid; } }
        internal DisturbanceBlockData Data { get { return Form.HostDistData; } }
        public string Output { get { return mOutput.ToString(); } }

        internal DistEntryData Add(DistEntryType type)
        {
            // Items in the New drop-down are picked by the enum value, so the menu order has to
            // match DistEntryType. The new entry is expected to be appended last.
            Form.mNewButton.DropDownItems[(int)type].PerformClick();
            return Data.Entries[Data.Entries.Count - 1];
        }

        internal DataGridViewRow Row(DistEntryData entry)
        {
            // Rows are matched by reference through the entry kept in their Tag. Null is returned
            // when the entry has no row, so the helpers that index into the row would then throw.
            foreach (DataGridViewRow row in Grid.Rows)
                if (row.Tag == entry)
                    return row;
            return null;
        }

        internal string[] Texts(DistEntryData entry)
        {
            // Convert.ToString turns a null cell value into an empty string, so every cell yields
            // text.
            return Row(entry).Cells.Cast<DataGridViewCell>().Select(cell => Convert.ToString(cell.Value)).ToArray();
        }

        internal string Cell(DistEntryData entry, ColumnsEntries column)
        {
            return Convert.ToString(Row(entry).Cells[(int)column].Value);
        }

        /// <summary>
        /// Writes a cell as a committed edit does.
        /// </summary>
        internal void Edit(DistEntryData entry, ColumnsEntries column, string text)
        {
            // Writing Value directly bypasses the editing control. The block still has to react
            // through the grid's value-changed handling.
            Row(entry).Cells[(int)column].Value = text;
        }

        internal string[] Items(DistEntryData entry, ColumnsEntries column)
        {
            // This fails with a cast exception when the column does not hold a combo box cell.
            return ((DataGridViewComboBoxCell)Row(entry).Cells[(int)column]).Items.Cast<string>().ToArray();
        }

        internal DataGridViewDisableButtonCell Action(DistEntryData entry)
        {
            return (DataGridViewDisableButtonCell)Row(entry).Cells[(int)ColumnsEntries.colAction];
        }

        internal void ClickAction(DistEntryData entry)
        {
            // Content-click arguments take the column first and the row index second.
            Raise(Grid, "OnCellContentClick", new DataGridViewCellEventArgs((int)ColumnsEntries.colAction, Row(entry).Index));
        }

        internal static void Click(BitsDataGrid grid, int bit, MouseButtons button)
        {
            // The bit number is used as the column index, and the row is always 0.
            Raise(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(bit, 0, 0, 0, new MouseEventArgs(button, 1, 0, 0, 0)));
        }

        internal static ContextMenuStrip BitsMenu(BitsDataGrid grid)
        {
            return (ContextMenuStrip)typeof(BitsDataGrid).GetField("mBitsContextMenuStrip", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(grid);
        }

        /// <summary>
        /// Answers the next message box that opens.
        /// </summary>
        internal static void Answer(DialogResult answer)
        {
            // The timer ticks on the UI thread and polls the open forms every 50 ms while the
            // modal message box runs its own message loop. It is disposed as soon as a modal form
            // is found, so only that form receives the answer.
            Timer timer = new Timer { Interval = 50 };
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    if (form.Modal)
                    {
                        timer.Dispose();
                        form.DialogResult = answer;
                        return;
                    }
                }
            };
            timer.Start();
        }

        internal byte[] SaveConfiguration(SerializationVersion target)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The bytes are copied out before the stream is disposed at the end of the using
                // block.
                Block.Save(stream, target);
                return stream.ToArray();
            }
        }

        internal void LoadConfiguration(byte[] configuration)
        {
            Block.Load(new MemoryStream(configuration));
        }

        internal void Select(DistEntryData entry)
        {
            // Making a cell in the entry's row current also selects that row.
            Grid.CurrentCell = Row(entry).Cells[(int)ColumnsEntries.colExecutions];
        }

        /// <summary>
        /// Calls a protected handler of a control, as the control's own event would.
        /// </summary>
        internal static object Raise(Control control, string method, params object[] args)
        {
            // The method is looked up on the control's runtime type as a non-public instance
            // method. A misspelled name leaves GetMethod returning null and fails on Invoke.
            return control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(control, args);
        }

        public void Dispose()
        {
            // Block stays null when Start was never called, and the console is restored either
            // way.
            if (Block != null)
                Block.Window.Dispose();
            Console.SetOut(mOldOutput);
        }
    }
}
