/*
 * Drives the disturbance block end to end through a TestHost that opens its window against host,
 * database, LIN and serializer classes that hold what the test sets and print what reaches them.
 * Each test acts as a user would: picking cell texts, clicking the bit grids, pressing tool strip
 * buttons and keys, and answering confirmation prompts. Results are read back from the entry data
 * objects, from grid cell texts, and from the printed transmitter and write window lines gathered
 * in t.Output. Save and load tests pass configurations as bytes with a target
 * SerializationVersion, some into a second TestHost.
 */
using System.Linq;
using System.Windows.Forms;
using Vector.CANalyzer.Serialization;
using Vector.CANoe.Simulation;
using Vector.COMdbLib;
using Xunit;

namespace Vector.CANoe.LIN.DisturbanceBlock.Tests
{
    /// <summary>
    /// One test a job of the block, through the window as the host opens it.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Target version for saves that keep every field; the capping test compares a save for
        /// 4.8.9 against this one.
        /// </summary>
        private static readonly SerializationVersion Current = SerializationVersion.MakeVersion(4, 9, 0);

        [Fact]
        public void Opening_shows_the_window_with_the_host_channels_and_the_channel_frames()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                // Start opens the block's window, which every assertion below reads.
                Assert.True(t.Block.Window.Visible);
                Assert.Equal("LIN Disturbance Block", t.Block.Window.Text);

                DistEntryData entry = t.Add(DistEntryType.ResponseDisturbance);
                // A channel item joins the channel number with that bus's name from the simulation
                // setup, so bus 1 named Body shows as "LIN 1 (Body)". A frame item shows the frame
                // name with its ID in decimal.
                Assert.Equal(new[] { "LIN 1 (Body)", "LIN 2 (Comfort)" }, t.Items(entry, ColumnsEntries.colChannel));
                Assert.Equal(new[] { "Diag (60)", "Light (5)", "Motor (18)" }, t.Items(entry, ColumnsEntries.colDistAfterHeader));
            }
        }

        [Fact]
        public void Each_entry_type_is_added_with_its_defaults()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData header = t.Add(DistEntryType.HeaderDisturbance);
                DistEntryData response = t.Add(DistEntryType.ResponseDisturbance);
                DistEntryData bus = t.Add(DistEntryType.BusDisturbance);

                // Serial numbers follow the adding order from 0, and all three entries start on
                // channel 1. A header entry starts on the sync byte with no frame chosen. A bus
                // entry leaves the frame and byte cells empty and starts as a permanent dominant
                // pull.
                Assert.Equal(new[] { "0", "Activate", "1", "<undefined>", "Disturbs sync byte", "Enabled for any given number of executions", "<undefined>", "<undefined>", "LIN 1 (Body)" }, t.Texts(header));
                Assert.Equal(new[] { "1", "Activate", "1", "Disturbance of response bus signals", "Disturbs first response data byte", "<undefined>", "<undefined>", "<undefined>", "LIN 1 (Body)" }, t.Texts(response));
                Assert.Equal(new[] { "2", "Activate", "", "Disturbance of bus signals", "", "", "Pulls bus level to dominant state", "Permanent (up to next explicit deactivation of configured disturbances).", "LIN 1 (Body)" }, t.Texts(bus));
                Assert.Equal(3, t.Data.Entries.Count);
            }
        }

        [Fact]
        public void Editing_an_entry_takes_valid_text_and_refuses_the_rest()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData entry = t.Add(DistEntryType.ResponseDisturbance);

                // A frame is accepted as the full item text, the bare name, a hex ID with 0x or a
                // decimal ID, so "Motor" and "18" both give 0x12. Text that matches no frame
                // leaves the previous ID, and the cell is rewritten from that ID, so it shows
                // "Motor (18)" rather than the typed text.
                t.Edit(entry, ColumnsEntries.colDistAfterHeader, "Light (5)");
                Assert.Equal(0x05, entry.DistAfterId);
                t.Edit(entry, ColumnsEntries.colDistAfterHeader, "Motor");
                Assert.Equal(0x12, entry.DistAfterId);
                t.Edit(entry, ColumnsEntries.colDistAfterHeader, "0x05");
                Assert.Equal(0x05, entry.DistAfterId);
                t.Edit(entry, ColumnsEntries.colDistAfterHeader, "18");
                Assert.Equal(0x12, entry.DistAfterId);
                t.Edit(entry, ColumnsEntries.colDistAfterHeader, "no frame");
                Assert.Equal(0x12, entry.DistAfterId);
                Assert.Equal("Motor (18)", t.Cell(entry, ColumnsEntries.colDistAfterHeader));

                // A response entry offers nine byte choices; a text the block refuses leaves the
                // earlier choice, here D4.
                Assert.Equal(9, t.Items(entry, ColumnsEntries.colDistByte).Length);
                t.Edit(entry, ColumnsEntries.colDistByte, "Disturbs fourth response data byte");
                Assert.Equal(DistByteType.D4, entry.DistByteType);
                t.Edit(entry, ColumnsEntries.colDistByte, "Disturbs fifth response data byte");
                Assert.Equal(DistByteType.D4, entry.DistByteType);

                // The second channel item gives ChannelIndex 2, the channel number, not its list
                // position 1.
                t.Edit(entry, ColumnsEntries.colChannel, "LIN 2 (Comfort)");
                Assert.Equal(2, entry.ChannelIndex);

                // "three" is refused, so both the data and the cell keep 3.
                t.Edit(entry, ColumnsEntries.colExecutions, "3");
                t.Edit(entry, ColumnsEntries.colExecutions, "three");
                Assert.Equal(3, ((DistDataFrame)entry.DisturbanceData).Executions);
                Assert.Equal("3", t.Cell(entry, ColumnsEntries.colExecutions));
            }
        }

        [Fact]
        public void Bits_are_toggled_by_click_and_set_by_the_menu_within_their_rules()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData entry = t.Add(DistEntryType.HeaderDisturbance);
                DistDataFrame frame = (DistDataFrame)entry.DisturbanceData;
                // The data byte grid is tied to the entry's first normal byte through its Tag, so
                // the clicks below change that byte's BitStates.
                BitsDataGrid dataByte = t.Form.mDataByteGrid;
                Assert.Same(frame.NormalBytes[0], dataByte.Tag);

                // A left click makes an undisturbed bit dominant; one dominant bit reads as a
                // single-period dominant pull.
                TestHost.Click(dataByte, 3, MouseButtons.Left);
                Assert.Equal(BitState.MakeDominant, frame.NormalBytes[0].BitStates[3]);
                Assert.Equal(new[] { "Pulls bus level to dominant state", "Only single period" }, new[] { t.Cell(entry, ColumnsEntries.colDistLevel), t.Cell(entry, ColumnsEntries.colDistLen) });
                // A second click on bit 3 clears it, and the click on bit 0 is expected to add
                // nothing, leaving no disturbed bit.
                TestHost.Click(dataByte, 3, MouseButtons.Left);
                TestHost.Click(dataByte, 0, MouseButtons.Left);
                Assert.Equal(0, frame.GetDisturbedBitsCount());

                // The right click picks the bit the menu acts on: item 0 makes it dominant and
                // item 1 recessive, and item 1 is hidden for bit 9. One dominant and one recessive
                // bit turn the level text into the mixed one and the length into multiple periods.
                ContextMenuStrip menu = TestHost.BitsMenu(dataByte);
                TestHost.Click(dataByte, 9, MouseButtons.Right);
                Assert.False(menu.Items[1].Available);
                menu.Items[0].PerformClick();
                TestHost.Click(dataByte, 2, MouseButtons.Right);
                Assert.True(menu.Items[1].Available);
                menu.Items[1].PerformClick();
                menu.Close();
                Assert.Equal(BitState.MakeDominant, frame.NormalBytes[0].BitStates[9]);
                Assert.Equal(BitState.MakeRecissive, frame.NormalBytes[0].BitStates[2]);
                Assert.Equal(new[] { "Pulls/Pushes bus level according to bit value", "Multiple period." }, new[] { t.Cell(entry, ColumnsEntries.colDistLevel), t.Cell(entry, ColumnsEntries.colDistLen) });

                // On the interbyte grid, the recessive item is hidden for bit 4 too.
                TestHost.Click(t.Form.mInterByteGrid, 4, MouseButtons.Right);
                Assert.False(TestHost.BitsMenu(t.Form.mInterByteGrid).Items[1].Available);
                TestHost.BitsMenu(t.Form.mInterByteGrid).Close();

                // Once the bit value is 0, a left click is expected to make the bit dominant. A
                // byte marked undisturbable keeps Ignore after a click.
                frame.InterBytes[0].BitValues[2] = 0;
                TestHost.Click(t.Form.mInterByteGrid, 2, MouseButtons.Left);
                Assert.Equal(BitState.MakeDominant, frame.InterBytes[0].BitStates[2]);
                frame.NormalBytes[0].IsUndisturbable = true;
                TestHost.Click(dataByte, 4, MouseButtons.Left);
                Assert.Equal(BitState.Ignore, frame.NormalBytes[0].BitStates[4]);
            }
        }

        [Fact]
        public void Bus_fields_write_level_length_and_permanent()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData entry = t.Add(DistEntryType.BusDisturbance);
                // Only a bus entry shows the bus panel. Once Permanent is unchecked, the length
                // counts: 5 bits with level index 1 give a five-bit recessive push.
                Assert.True(t.Form.mBusPanel.Visible);
                t.Form.mBusPermanent.Checked = false;
                t.Form.mBusLength.Value = 5;
                t.Form.mBusLevel.SelectedIndex = 1;

                Assert.Equal(5, entry.DisturbanceData.GetDisturbedBitsCount());
                Assert.Equal(DistLevelType.Recessive, entry.DisturbanceData.GetLevelType());
                Assert.Equal("Pushes bus level to recessive state", t.Cell(entry, ColumnsEntries.colDistLevel));
                Assert.Equal("Multiple period.", t.Cell(entry, ColumnsEntries.colDistLen));
            }
        }

        [Fact]
        public void Entries_are_removed_by_delete_key_row_menu_and_tool_strip_after_confirmation()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData first = t.Add(DistEntryType.HeaderDisturbance);
                DistEntryData second = t.Add(DistEntryType.ResponseDisturbance);
                DistEntryData third = t.Add(DistEntryType.BusDisturbance);

                // Remove asks first: No keeps all three entries, and Yes removes the current
                // entry, which is the last one added.
                TestHost.Answer(DialogResult.No);
                t.Form.mRemoveButton.PerformClick();
                Assert.Equal(3, t.Data.Entries.Count);
                TestHost.Answer(DialogResult.Yes);
                t.Form.mRemoveButton.PerformClick();
                Assert.DoesNotContain(third, t.Data.Entries);

                // The Delete key and the row menu act on the selected rows, so exactly one row is
                // selected before each.
                t.Grid.ClearSelection();
                t.Row(first).Selected = true;
                TestHost.Answer(DialogResult.Yes);
                TestHost.Raise(t.Grid, "ProcessDataGridViewKey", new KeyEventArgs(Keys.Delete));
                Assert.Equal(new[] { second }, t.Data.Entries);

                t.Grid.ClearSelection();
                t.Row(second).Selected = true;
                TestHost.Answer(DialogResult.Yes);
                t.Grid.RowContextMenu.Items[0].PerformClick();
                Assert.Empty(t.Data.Entries);
                // With the last entry gone, the grid holds no rows either.
                Assert.Equal(0, t.Grid.Rows.Count);
            }
        }

        [Fact]
        public void Entries_move_up_and_down()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData first = t.Add(DistEntryType.HeaderDisturbance);
                DistEntryData second = t.Add(DistEntryType.ResponseDisturbance);

                // Move Up acts on the current entry, the last one added. The serials are
                // renumbered to the new order and the grid row moves with the entry; Move Down
                // then restores the order.
                t.Form.mMoveUpButton.PerformClick();
                Assert.Equal(new[] { second, first }, t.Data.Entries);
                Assert.Equal(new[] { "0", "1" }, new[] { t.Cell(second, ColumnsEntries.colSerial), t.Cell(first, ColumnsEntries.colSerial) });
                Assert.Equal(0, t.Row(second).Index);

                t.Form.mMoveDownButton.PerformClick();
                Assert.Equal(new[] { first, second }, t.Data.Entries);
                Assert.Equal(1, t.Row(second).Index);
            }
        }

        [Fact]
        public void Activation_reaches_the_transmitter_and_measurement_stop_ends_it()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData header = t.Add(DistEntryType.HeaderDisturbance);
                // Each header entry gets one dominant bit, and both stay on channel 1. Before
                // measurement starts, the Action cell is disabled.
                TestHost.Click(t.Form.mDataByteGrid, 2, MouseButtons.Left);
                DistEntryData other = t.Add(DistEntryType.HeaderDisturbance);
                TestHost.Click(t.Form.mDataByteGrid, 2, MouseButtons.Left);
                Assert.False(t.Action(header).Enabled);

                t.Block.OnMeasurementStart();
                Assert.True(t.Action(header).Enabled);
                t.ClickAction(header);
                // Activation sends the first normal byte with bit 2 dominant, so the dominant mask
                // is 1 << 2 = 4 and the recessive mask 0.
                Assert.Contains("SetFrameDisturbance channel=1 id=0xFF byte=0 interbyte=False dominant=0x0000004 recessive=0x0000000 executions=1", t.Output);
                Assert.Equal("Deactivate", t.Cell(header, ColumnsEntries.colAction));
                // While one entry on a channel is active, another entry on that channel is
                // disabled and shows the one-entry-per-channel tooltip.
                Assert.False(t.Action(other).Enabled);
                Assert.Equal(Strings.STR_ACT_TOOLTIP_ONLY_ONE_ENTRY_PER_CHAN, t.Action(other).ToolTipText);

                t.ClickAction(header);
                Assert.Contains("StopDisturbance channel=1", t.Output);
                Assert.Equal("Activate", t.Cell(header, ColumnsEntries.colAction));

                // Measurement stop ends the still active other entry. This gives two
                // StopDisturbance lines for channel 1 in all: one from the deactivation above and
                // one from here. After stop, the Action cell is disabled again.
                t.ClickAction(other);
                t.Block.OnMeasurementStop();
                Assert.Equal(2, t.Output.Split('\n').Count(line => line.Contains("StopDisturbance channel=1")));
                Assert.Equal("Activate", t.Cell(other, ColumnsEntries.colAction));
                Assert.False(t.Action(other).Enabled);
            }
        }

        [Fact]
        public void Hardware_that_cannot_disturb_gets_one_warning_per_channel()
        {
            using (TestHost t = new TestHost())
            {
                // Stored before Start, so the host returns this info for channel 2 rather than
                // creating the default one. Channel 1 keeps the default, where
                // DisturbanceSupported is true.
                t.Host.NetworkInfos[2] = new Vector.CANalyzer.LIN.LINNetworkInfo { DisturbanceSupported = false };
                t.Start();
                // Two entries end up on channel 2 and one on channel 1, yet only one write window
                // line is expected, so the warning is given per channel, not per entry.
                DistEntryData entry = t.Add(DistEntryType.BusDisturbance);
                t.Edit(entry, ColumnsEntries.colChannel, "LIN 2 (Comfort)");
                t.Add(DistEntryType.BusDisturbance);
                t.Edit(t.Add(DistEntryType.BusDisturbance), ColumnsEntries.colChannel, "LIN 2 (Comfort)");

                t.Block.OnMeasurementStart();
                Assert.Single(t.Output.Split('\n'), line => line.StartsWith("Write window: "));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_HARDWARE_NOT_SUITED, t.Action(entry).ToolTipText);
            }
        }

        [Fact]
        public void A_disturbance_that_ended_by_itself_offers_activate_again()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData entry = t.Add(DistEntryType.BusDisturbance);
                DistEntryData other = t.Add(DistEntryType.BusDisturbance);
                t.Edit(other, ColumnsEntries.colChannel, "LIN 2 (Comfort)");
                t.Block.OnMeasurementStart();
                // A disturbance reported as started on channel 1 disables that channel's entries
                // with the one-disturbance tooltip and leaves the channel 2 entry enabled. Its
                // finish report enables them again.
                t.Block.OnDisturbanceStarted(1);
                Assert.False(t.Action(entry).Enabled);
                Assert.Equal(Strings.STR_ACT_TOOLTIP_ONLY_ONE_DISTURBANCE_PER_CHAN, t.Action(entry).ToolTipText);
                Assert.True(t.Action(other).Enabled);
                t.Block.OnDisturbanceFinished(1);
                Assert.True(t.Action(entry).Enabled);

                t.ClickAction(entry);
                // The bus defaults, permanent and dominant, reach the transmitter as length
                // 4294967295 (uint.MaxValue) and level 0.
                Assert.Contains("StartDisturbance channel=1 length=4294967295 level=0", t.Output);

                // A finish report for the entry's own channel resets its Action text to Activate
                // without a click.
                t.Block.OnDisturbanceFinished(1);
                Assert.Equal("Activate", t.Cell(entry, ColumnsEntries.colAction));
                Assert.True(t.Action(entry).Enabled);
            }
        }

        [Fact]
        public void Saved_entries_come_back_as_they_were()
        {
            byte[] configuration;
            string[][] texts;
            using (TestHost t = new TestHost())
            {
                t.Start();
                // Counts DataModified events; the edits below are expected to raise at least seven
                // in all.
                int modified = 0;
                t.Block.DataModified += delegate { modified++; };
                t.Add(DistEntryType.HeaderDisturbance);
                TestHost.Click(t.Form.mInterByteGrid, 0, MouseButtons.Left);
                DistEntryData response = t.Add(DistEntryType.ResponseDisturbance);
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Motor");
                t.Edit(response, ColumnsEntries.colDistByte, "Disturbs checksum bits");
                t.Edit(response, ColumnsEntries.colExecutions, "4");
                t.Edit(response, ColumnsEntries.colChannel, "LIN 2 (Comfort)");
                TestHost.Click(t.Form.mDataByteGrid, 1, MouseButtons.Left);
                DistEntryData bus = t.Add(DistEntryType.BusDisturbance);
                t.Form.mBusPermanent.Checked = false;
                t.Form.mBusLength.Value = 7;
                Assert.True(modified >= 7);
                // The cell texts are taken per entry right after saving, so the load below can be
                // compared cell by cell.
                configuration = t.SaveConfiguration(Current);
                texts = t.Data.Entries.Select(t.Texts).ToArray();
            }

            using (TestHost t = new TestHost())
            {
                t.Start();
                // Loading into a fresh TestHost must restore the cell texts, the bit states, the
                // data byte value and the current row, which was the last entry when saved.
                t.LoadConfiguration(configuration);
                Assert.Equal(texts, t.Data.Entries.Select(t.Texts).ToArray());
                DistDataFrame frame = (DistDataFrame)t.Data.Entries[0].DisturbanceData;
                Assert.Equal(BitState.MakeDominant, frame.InterBytes[0].BitStates[0]);
                Assert.Equal(0xCC, ((DistDataFrame)t.Data.Entries[1].DisturbanceData).NormalBytes[0].GetDataByteValue());
                Assert.Same(t.Data.Entries[2], t.Grid.GetCurrentRowData());
            }
        }

        [Fact]
        public void Saving_for_a_target_older_than_4_9_caps_the_channel_at_32()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                t.Add(DistEntryType.BusDisturbance).ModifyChannelIndex(40);
                // The test expects the save for 4.8.9 to store channel 40 as 32, since 4.8.9 is
                // older than 4.9.0 (equal majors, minor 8 < 9). It expects the save for Current to
                // keep 40.
                byte[] older = t.SaveConfiguration(SerializationVersion.MakeVersion(4, 8, 9));
                byte[] current = t.SaveConfiguration(Current);

                t.LoadConfiguration(older);
                Assert.Equal(32, t.Data.Entries[0].ChannelIndex);
                t.LoadConfiguration(current);
                Assert.Equal(40, t.Data.Entries[0].ChannelIndex);
            }
        }

        [Fact]
        public void Host_changes_refresh_the_lists_and_texts()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData entry = t.Add(DistEntryType.ResponseDisturbance);
                t.Edit(entry, ColumnsEntries.colDistAfterHeader, "Motor");

                // Each host change is followed by its notification. Hex display then turns ID 18
                // into 0x12, the renamed bus 1 renames its channel item, and the frame added to
                // channel 1's database appears in the frame list.
                t.Host.Options.HexadecimalNumberDisplay = true;
                t.Block.OnGlobalOptionsChanged();
                Assert.Equal("Motor (0x12)", t.Cell(entry, ColumnsEntries.colDistAfterHeader));

                ((Setup)t.Host.SimulationSetup).LinBuses[1].Name = "Seats";
                t.Block.OnNetworkNameChanged();
                Assert.Equal("LIN 1 (Seats)", t.Cell(entry, ColumnsEntries.colChannel));

                ((LINBus)t.Database.LINNetworks[1]).LINFrames.Add(new LINFrame("Window", 0x22, 1, LINChecksumModel.Enhanced));
                t.Block.OnDatabaseChanged();
                Assert.Contains("Window (0x22)", t.Items(entry, ColumnsEntries.colDistAfterHeader));
            }
        }

        [Fact]
        public void F1_opens_the_help_topic()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                // OnKeyDown is raised on the grid directly; F1 is expected to ask the host for the
                // help topic, which prints it.
                TestHost.Raise(t.Grid, "OnKeyDown", new KeyEventArgs(Keys.F1));
                Assert.Contains("Help topic: 27192", t.Output);
            }
        }

        [Fact]
        public void Limited_editions_are_read_only_but_activate()
        {
            byte[] configuration;
            using (TestHost t = new TestHost())
            {
                t.Start();
                t.Add(DistEntryType.BusDisturbance);
                configuration = t.SaveConfiguration(Current);
            }

            using (TestHost t = new TestHost())
            {
                // Start(false) starts the block in a limited edition: the saved bus entry loads,
                // but the grid is read-only, the tool strip buttons and bus panel are disabled,
                // and Delete removes nothing.
                t.Start(false);
                t.LoadConfiguration(configuration);
                DistEntryData entry = t.Data.Entries[0];
                Assert.True(t.Grid.ReadOnly);
                Assert.False(t.Form.mNewButton.Enabled || t.Form.mRemoveButton.Enabled || t.Form.mMoveUpButton.Enabled || t.Form.mMoveDownButton.Enabled);
                Assert.False(t.Form.mBusPanel.Enabled);
                TestHost.Raise(t.Grid, "ProcessDataGridViewKey", new KeyEventArgs(Keys.Delete));
                Assert.Single(t.Data.Entries);

                // Activation is still expected to reach the transmitter in this edition.
                t.Block.OnMeasurementStart();
                t.ClickAction(entry);
                Assert.Contains("StartDisturbance channel=1", t.Output);
            }
        }
    }
}
