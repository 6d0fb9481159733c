/*
 * Tests for the rules the disturbance entries depend on. Each test builds a TestHost with two LIN
 * channels and three frames, starts the block, and then drives entries through the same grid
 * edits, clicks and measurement calls that a user and the host would make. It checks parsed
 * numbers, the byte lists offered per frame, initial byte values, the action's enable state and
 * tooltip, and the text the host prints. Most assertions use the frames Motor (0x12, four bytes,
 * enhanced checksum), Light (0x05, two bytes, classic) and Diag (0x3C, eight bytes, classic).
 */
using System.Linq;
using System.Windows.Forms;
using Vector.CANoe.Simulation;
using Xunit;

namespace Vector.CANoe.LIN.DisturbanceBlock.Tests
{
    /// <summary>
    /// The rules that the jobs rest on: text parsing, supported bytes, initial byte values, the
    /// action's enabled rules, bit counts and what reaches the transmitter.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Frame text may be a database name, a name followed by an id in parentheses, or a bare
        /// number. An id in parentheses is accepted even when no frame carries it, as long as it
        /// fits in six bits. So 0x07 is returned, while 0x40 gives -1.
        /// </summary>
        [Fact]
        public void Frame_text_is_read_as_name_id_or_number()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                ApplicationData appData = t.Data.AppData;
                Assert.Equal(0x12, appData.GetFrameIdFromFrameText("Motor", 1));
                Assert.Equal(0x12, appData.GetFrameIdFromFrameText(" Motor (0x12) ", 1));
                Assert.Equal(0x07, appData.GetFrameIdFromFrameText("Unknown (0x07)", 1));
                Assert.Equal(-1, appData.GetFrameIdFromFrameText("Unknown (0x40)", 1));
                // With hexadecimal display off, a bare "12" is read as decimal 12. An unknown name
                // with no id gives -1.
                Assert.Equal(12, appData.GetFrameIdFromFrameText("12", 1));
                Assert.Equal(-1, appData.GetFrameIdFromFrameText("Unknown", 1));
                Assert.Equal(0x3F, appData.GetFrameIdFromFrameText("0x3F", 0));
                Assert.False(ApplicationData.IsIdValid(0x40));

                // Switching the host option to hexadecimal makes the same "12" mean 0x12. Numbers
                // below ten print the same in both modes, so 9 prints as "9".
                t.Host.Options.HexadecimalNumberDisplay = true;
                Assert.Equal(0x12, appData.GetFrameIdFromFrameText("12", 1));
                Assert.Equal("0x3F", appData.GetHexDecNumberAsText(0x3F));
                Assert.Equal("9", appData.GetHexDecNumberAsText(9));
                t.Host.Options.HexadecimalNumberDisplay = false;
                // With hexadecimal display off, only a "0x" prefix selects hex. "1A" has neither a
                // valid decimal form nor a prefix, so it gives -1, as does empty text.
                Assert.Equal(16, appData.GetHexDecNumberFromText("0x10"));
                Assert.Equal(-1, appData.GetHexDecNumberFromText("1A"));
                Assert.Equal(-1, appData.GetHexDecNumberFromText(""));
                // The channel is the number after "LIN " in the text. Text without that number
                // gives 0.
                Assert.Equal(2, ApplicationData.GetChannelFromText("LIN 2 (Comfort)"));
                Assert.Equal(0, ApplicationData.GetChannelFromText("Comfort"));
            }
        }

        /// <summary>
        /// The expected values follow the LIN parity rule: P0 = ID0^ID1^ID2^ID4 goes in bit 6, and
        /// P1 = NOT(ID1^ID3^ID4^ID5) goes in bit 7. For 0x12 only ID1 and ID4 are set, so P0 = 0
        /// and P1 = 1, giving 0x80|0x12 = 0x92. For 0x3C, P0 = 0 and P1 = 0, so the PID stays 0x3C.
        /// </summary>
        [Fact]
        public void Protected_ids_carry_the_LIN_parity_bits()
        {
            Assert.Equal(0x80, ChannelData.FrameId2PID(0x00));
            Assert.Equal(0x3C, ChannelData.FrameId2PID(0x3C));
            Assert.Equal(0x92, ChannelData.FrameId2PID(0x12));
            Assert.True(ChannelData.IsPIDValid(0x92));
            Assert.False(ChannelData.IsPIDValid(0x12));
            // Converting back keeps only the low six bits, so 0xC1 gives frame id 0x01.
            Assert.Equal(0x01, ChannelData.PID2FrameId(0xC1));

            using (TestHost t = new TestHost())
            {
                t.Start();
                // 146 is 0x92, the valid PID of frame 0x12. Channel 3 gives -1 because the host
                // has only two LIN channels.
                Assert.Equal(0x92, t.Data.AppData.GetFramePidFromFrameText("146", 1));
                Assert.Equal(0x12, t.Data.AppData.GetFramePidFromFrameText("18", 1));
                Assert.Equal(-1, t.Data.AppData.GetFramePidFromFrameText("146", 3));
            }
        }

        /// <summary>
        /// A header entry offers only the sync byte, the gap before the PID, and the PID. A
        /// response entry with no frame chosen offers all 17 positions of an eight-byte response:
        /// D1 to D8, the seven gaps between them, the gap before the checksum, and CS.
        /// </summary>
        [Fact]
        public void Supported_bytes_follow_the_frame_length()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData header = t.Add(DistEntryType.HeaderDisturbance);
                Assert.Equal(new[] { DistByteType.Sync, DistByteType.InterbyteHeader, DistByteType.PID }, header.GetSupportedByteTypes().ToArray());

                DistEntryData response = t.Add(DistEntryType.ResponseDisturbance);
                Assert.Equal(17, response.GetSupportedByteTypes().Count);
                // Diag has eight data bytes, so the eighth data byte has byte index 7.
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Diag");
                t.Edit(response, ColumnsEntries.colDistByte, "Disturbs eighth response data byte");
                Assert.Equal(7, response.DistByteType2ByteIndex());

                // Light has only two data bytes. The list shrinks to five positions, and the D8
                // selection that no longer exists becomes CS. CS then has byte index 2, the
                // position right after the two data bytes.
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Light");
                Assert.Equal(new[] { DistByteType.D1, DistByteType.InterbyteD1D2, DistByteType.D2, DistByteType.InterbyteD8CS, DistByteType.CS }, response.GetSupportedByteTypes().ToArray());
                Assert.Equal(DistByteType.CS, response.DistByteType);
                Assert.Equal(2, response.DistByteType2ByteIndex());
                // Item 3 of the combo box is the gap before the checksum. Its text ends in "2-CS"
                // because the last data byte is D2. Choosing it gives byte index 1.
                Assert.EndsWith("2-CS", t.Items(response, ColumnsEntries.colDistByte)[3]);
                t.Edit(response, ColumnsEntries.colDistByte, t.Items(response, ColumnsEntries.colDistByte)[3]);
                Assert.Equal(1, response.DistByteType2ByteIndex());
            }
        }

        /// <summary>
        /// Bytes that no signal covers, and positions past the checksum, start at 0xFF. For Motor,
        /// 0x5A fills byte 0 and 0x1234 fills bytes 1 and 2 low byte first.
        /// </summary>
        [Fact]
        public void Initial_byte_values_come_from_the_signals_and_the_checksum()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData response = t.Add(DistEntryType.ResponseDisturbance);
                Assert.Equal(0xFF, response.GetInitialDataByteValueByIndex(0));

                // Motor's checksum is enhanced, so it includes PID 0x92. 0x92+0x5A+0x34+0x12+0xFF,
                // with each carry added back, sums to 0x33. Its inverse is the expected 0xCC at
                // index 4.
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Motor");
                Assert.Equal(new byte[] { 0x5A, 0x34, 0x12, 0xFF, 0xCC, 0xFF }, Enumerable.Range(0, 6).Select(response.GetInitialDataByteValueByIndex));
                Assert.Equal(0x5A, ((DistDataFrame)response.DisturbanceData).NormalBytes[0].GetDataByteValue());

                // Light's signal 0x3 fills only the low four bits, so byte 0 is 0xF3. The classic
                // checksum is the inverse of 0xF3+0xFF with the carry added back (0xF3), which is
                // 0x0C.
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Light");
                Assert.Equal(new byte[] { 0xF3, 0xFF, 0x0C }, Enumerable.Range(0, 3).Select(response.GetInitialDataByteValueByIndex));

                // For Diag the test expects 0xFF in data byte 0 and 0x00 at index 8, which is the
                // checksum of eight 0xFF bytes. Index 9 lies past the checksum and reads 0xFF.
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Diag");
                Assert.Equal(new byte[] { 0xFF, 0x00, 0xFF }, new[] { 0, 8, 9 }.Select(response.GetInitialDataByteValueByIndex));
            }
        }

        /// <summary>
        /// The tooltip names why the action is disabled. The steps below add one blocking condition
        /// at a time, which shows which reason is reported when several hold at once.
        /// </summary>
        [Fact]
        public void The_action_is_enabled_only_when_the_entry_may_run()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                DistEntryData header = t.Add(DistEntryType.HeaderDisturbance);
                NormalByte bits = ((DistDataFrame)header.DisturbanceData).NormalBytes[0];
                string tooltip;
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_NO_DISTURBANCE_CONFIGURED, tooltip);
                // Once a bit is set but the measurement is not running, the action is still
                // disabled, and the tooltip is empty.
                bits.BitStates[2] = BitState.MakeDominant;
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal("", tooltip);

                t.Block.OnMeasurementStart();
                Assert.True(header.IsActionEnabled(out tooltip));

                // A recessive bit right next to the dominant bit 2 is reported as unsupported. Bit
                // 3 is reset afterwards so that later steps start from a valid setting.
                bits.BitStates[3] = BitState.MakeRecissive;
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_UNSUPPORTED_DISTURBANCE, tooltip);
                bits.BitStates[3] = BitState.Ignore;

                // A new response entry counts as not configured, even with a dominant bit set in
                // its first byte.
                DistEntryData response = t.Add(DistEntryType.ResponseDisturbance);
                ((DistDataFrame)response.DisturbanceData).NormalBytes[0].BitStates[2] = BitState.MakeDominant;
                Assert.False(response.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_NO_DISTURBANCE_CONFIGURED, tooltip);

                // Marking channel 1 as already disturbing blocks the header entry, which runs on
                // that channel. When the channel later changes to 5, the invalid channel is
                // reported instead, while the busy flag is still set.
                t.Data.AppData.GetChannelData(1).ActiveDisturbance = true;
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_ONLY_ONE_DISTURBANCE_PER_CHAN, tooltip);

                header.ModifyChannelIndex(5);
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_INVALID_CHANNEL, tooltip);

                t.Block.OnMeasurementStop();
                // The channel switch and the bus deactivation happen between a stop and a restart
                // of the measurement.
                header.ModifyChannelIndex(2);
                ((Setup)t.Host.SimulationSetup).LinBuses[2].Active = false;
                t.Block.OnMeasurementStart();
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_DEACTIVATED_CHANNEL, tooltip);

                // With the channel still deactivated, an inactive module is the reason reported.
                // Simulated mode is then reported above both.
                t.Data.ModuleActive = false;
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_MODULE_INACTIVE, tooltip);

                t.Host.Options.IsRealMode = false;
                Assert.False(header.IsActionEnabled(out tooltip));
                Assert.Equal(Strings.STR_ACT_TOOLTIP_SIMULATED_MODE, tooltip);
            }
        }

        [Fact]
        public void Compressed_bit_counts_and_the_XL_hardware_rules()
        {
            // Disturbed bits are counted one by one, but compressed positions count each run of
            // adjacent disturbed bits once. Bits 0 to 2 form one run and bit 4 another, so the
            // counts are 4 and 2. Bit 3 is ignored, which leaves the one-bit pause between the
            // runs. Setting bit 3 removes that pause.
            NormalByte normalByte = new NormalByte();
            normalByte.BitStates[0] = BitState.MakeDominant;
            normalByte.BitStates[1] = BitState.MakeDominant;
            normalByte.BitStates[2] = BitState.MakeDominant;
            normalByte.BitStates[4] = BitState.MakeRecissive;
            Assert.Equal(4, normalByte.GetDisturbedBitsCount());
            Assert.Equal(2, normalByte.GetCompressedDisturbedBitCount());
            Assert.True(normalByte.IsOneBitTimePauseBetweenEachDisturbancePosition());
            normalByte.BitStates[3] = BitState.MakeRecissive;
            Assert.False(normalByte.IsOneBitTimePauseBetweenEachDisturbancePosition());

            // InterByte(4) counts bit 0 but not bit 6 as disturbed, while the compressed count
            // still includes bit 6. Removing disturbance in unused positions clears bit 6 and
            // leaves one position.
            InterByte interByte = new InterByte(4);
            interByte.BitStates[0] = BitState.MakeDominant;
            interByte.BitStates[6] = BitState.MakeDominant;
            Assert.Equal(1, interByte.GetDisturbedBitsCount());
            Assert.Equal(2, interByte.GetCompressedDisturbedBitCount());
            interByte.RemovedDisturbanceInUnusedPositions();
            Assert.Equal(1, interByte.GetCompressedDisturbedBitCount());

            using (TestHost t = new TestHost())
            {
                t.Start();
                // Dominant and recessive bits right next to each other in the sync byte are
                // supported by neither hardware check.
                DistEntryData header = t.Add(DistEntryType.HeaderDisturbance);
                NormalByte bits = ((DistDataFrame)header.DisturbanceData).NormalBytes[0];
                bits.BitStates[2] = BitState.MakeDominant;
                bits.BitStates[3] = BitState.MakeRecissive;
                Assert.False(header.IsDisturbanceSupportedByXLeHW());
                Assert.False(header.IsDisturbanceSupportedByXLHW());
                // Choosing another byte creates new disturbance data, so the bits are fetched
                // again and set again before checking. After the XLe check, the test expects bit 0
                // of the first interbyte to be dominant.
                t.Edit(header, ColumnsEntries.colDistByte, "Disturbs space between header and response");
                bits = ((DistDataFrame)header.DisturbanceData).NormalBytes[0];
                bits.BitStates[2] = BitState.MakeDominant;
                bits.BitStates[3] = BitState.MakeRecissive;
                Assert.True(header.IsDisturbanceSupportedByXLeHW());
                Assert.Equal(BitState.MakeDominant, ((DistDataFrame)header.DisturbanceData).InterBytes[0].BitStates[0]);
            }
        }

        [Fact]
        public void A_response_entry_reaches_the_transmitter_and_stops_when_removed()
        {
            using (TestHost t = new TestHost())
            {
                t.Start();
                // The entry disturbs the gap between D1 and D2 of Motor three times. The left
                // click on column 1 of the data byte grid leaves the first normal byte at 0x34,
                // Motor's D2 value.
                DistEntryData response = t.Add(DistEntryType.ResponseDisturbance);
                t.Edit(response, ColumnsEntries.colDistAfterHeader, "Motor");
                t.Edit(response, ColumnsEntries.colDistByte, "Disturbs space between want data byte - D1 and response data byte - D2");
                t.Edit(response, ColumnsEntries.colExecutions, "3");
                TestHost.Click(t.Form.mDataByteGrid, 1, MouseButtons.Left);
                Assert.Equal(0x34, ((DistDataFrame)response.DisturbanceData).NormalBytes[0].GetDataByteValue());

                // The action runs only after the measurement has started. The printed line carries
                // the channel, the frame id, the byte index and interbyte flag, the two bit masks
                // and the execution count.
                t.Block.OnMeasurementStart();
                t.ClickAction(response);
                Assert.Contains("SetFrameDisturbance channel=1 id=0x12 byte=0 interbyte=True dominant=0x0000400 recessive=0x0000002 executions=3", t.Output);

                // The answer is scheduled before the click because the removal asks for
                // confirmation. Removing an entry that is running prints a reset for its channel
                // and frame.
                TestHost.Answer(DialogResult.Yes);
                t.Form.mRemoveButton.PerformClick();
                Assert.Contains("ResetRespDisturbance channel=1 id=0x12", t.Output);
            }
        }
    }
}
