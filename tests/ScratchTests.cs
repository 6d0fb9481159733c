using System;
using System.Windows.Forms;
using Xunit;
namespace Vector.CANoe.LIN.DisturbanceBlock.Tests
{
    public class ScratchTests
    {
        [Fact]
        public void Scratch()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                var h = t.Add(DistEntryType.HeaderDisturbance);
                var r = t.Add(DistEntryType.ResponseDisturbance);
                var b = t.Add(DistEntryType.BusDisturbance);
                foreach (DataGridViewRow row in t.Grid.Rows) {
                    string s = "";
                    foreach (DataGridViewCell c in row.Cells) s += "[" + c.Value + "] ";
                    System.IO.File.AppendAllText("/tmp/scratch.txt", s + " sel=" + row.Selected + "\n");
                }
            }
        }
    }
}
