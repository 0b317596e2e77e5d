/*
 * Checks the PCIe1516 wrapper against the PCIe1516.dll it loads. Two extra exports of that library
 * set input levels and raise digital output interrupts, so the tests can decide what the board
 * reports. Each test opens a board by index and checks the return codes, where zero means success,
 * along with the values read back. The last test calls the DllImport class directly to identify
 * boards, open one by identifier and close it.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Xunit;

namespace PCIe1516_NET.Tests
{
    // The tests share the stand-in's two boards, so they stay in one class and run one at a time.
    public class PCIe1516Tests
    {
        /// <summary>
        /// Sets the eight input levels that board boardIndex reports to its next reads.
        /// </summary>
        [DllImport("PCIe1516.dll")]
        private static extern void PCIe1516Stub_SetDigitalInputs(byte boardIndex, byte levels);

        /// <summary>
        /// Raises a digital output interrupt with the given mask on board boardIndex, which reaches
        /// whatever handler SetBoardIntRoutine installed.
        /// </summary>
        [DllImport("PCIe1516.dll")]
        private static extern void PCIe1516Stub_RaiseDigitalOutputInterrupt(byte boardIndex, uint mask);

        [Fact]
        public void FindsAndOpensBoards()
        {
            // Two boards are present, so indexes 0 and 1 open, while -1 and 2 give null.
            Assert.Equal(2, PCIe1516.GetBoardCount());
            Assert.NotNull(PCIe1516.OpenBoard(0));
            Assert.NotNull(PCIe1516.OpenBoard(1));
            Assert.Null(PCIe1516.OpenBoard(-1));
            Assert.Null(PCIe1516.OpenBoard(2));
        }

        [Fact]
        public void ReadsDigitalInputs()
        {
            PCIe1516 board = PCIe1516.OpenBoard(1);
            PCIe1516Stub_SetDigitalInputs(1, 0xA5);

            Assert.Equal(0, board.Read8DigitalInputs(out byte all));
            Assert.Equal(0xA5, all);
            // 0xA5 is 1010 0101 in binary. Port 1 is the upper four inputs, so it reads 0xA, and
            // input 2 is bit 2, which is set.
            Assert.Equal(0, board.Read4DigitalInputs(1, out byte port));
            Assert.Equal(0xA, port);
            Assert.Equal(0, board.Read1DigitalInput(2, out byte channel));
            Assert.Equal(1, channel);
        }

        [Fact]
        public void SwitchesOutputsAndReadsThemBack()
        {
            PCIe1516 board = PCIe1516.OpenBoard(0);
            byte status;

            // Memory off: On switches every other output off, and Off fails.
            Assert.Equal(0, board.SetDigitalOutputMemoryOff());
            // Starting from 0xF0, switching channel 1 on with memory off leaves only bit 1, which
            // gives 0x02.
            Assert.Equal(0, board.SetAllDigitalOutputs(0xF0));
            Assert.Equal(0, board.Set1DigitalOutputOn(1));
            Assert.NotEqual(0, board.Set1DigitalOutputOff(1));
            board.Get8DigitalOutputsStatus(out status);
            Assert.Equal(0x02, status);

            // Memory on: On and Off leave the other outputs as they are.
            Assert.Equal(0, board.SetDigitalOutputMemoryOn());
            // Trace with memory on: 0x02 plus port 1 bits 0x50 gives 0x52, then 0x81 gives 0xD3,
            // so port 1 reads 0xD. Clearing 0x40, then 0x80, then bit 1 leaves 0x11, with channel
            // 4 still on.
            Assert.Equal(0, board.Set4DigitalOutputsOn(1, 0x5));
            Assert.Equal(0, board.Set8DigitalOutputsOn(0x81));
            board.Get4DigitalOutputStatus(1, out status);
            Assert.Equal(0xD, status);
            Assert.Equal(0, board.Set4DigitalOutputsOff(1, 0x4));
            Assert.Equal(0, board.Set8DigitalOutputsOff(0x80));
            Assert.Equal(0, board.Set1DigitalOutputOff(1));
            board.Get1DigitalOutputStatus(4, out status);
            Assert.Equal(1, status);
            board.Get8DigitalOutputsStatus(out status);
            Assert.Equal(0x11, status);
        }

        [Fact]
        public void RunsTheWatchdog()
        {
            PCIe1516 board = PCIe1516.OpenBoard(1);
            ushort value;
            byte status, triggered, outputs;

            // After 200 ms the value must have fallen by at least 200 from 10000, so it counts
            // down, and TriggerWatchdog reloads it above 9800.
            Assert.Equal(0, board.InitAndStartWatchdog(10000, 1));
            Thread.Sleep(200);
            board.ReadWatchdogValue(out value);
            Assert.InRange(value, 1, 9800);
            Assert.Equal(0, board.TriggerWatchdog());
            board.ReadWatchdogValue(out value);
            Assert.InRange(value, 9801, 10000);
            board.ReadWatchdogStatus(out status, out triggered);
            // Status 0 means the watchdog has not run down, while triggered reports the
            // TriggerWatchdog call.
            Assert.Equal((0, 1), (status, triggered));

            // A stopped watchdog does not run down.
            Assert.Equal(0, board.InitAndStartWatchdog(50, 1));
            // Restarting clears triggered, and stopping before the 50 runs out keeps status at 0
            // even after 150 ms.
            Assert.Equal(0, board.StopAndReleaseWatchdog());
            Thread.Sleep(150);
            board.ReadWatchdogStatus(out status, out triggered);
            Assert.Equal((0, 0), (status, triggered));

            // A run-down sets the status and switches the outputs off.
            Assert.Equal(0, board.SetAllDigitalOutputs(0xFF));
            Assert.Equal(0, board.InitAndStartWatchdog(20, 1));
            Thread.Sleep(500);
            board.ReadWatchdogStatus(out status, out triggered);
            board.Get8DigitalOutputsStatus(out outputs);
            Assert.Equal((1, 0), (status, outputs));
        }

        [Fact]
        public void RaisesInterruptEvents()
        {
            PCIe1516 board = PCIe1516.OpenBoard(0);
            uint mask = 0;
            ManualResetEventSlim watchdog = new ManualResetEventSlim();
            // The handler's write is checked right after the raise call, so delivery must finish
            // before that call returns.
            board.DigitalOutputEventReceived += (source, eventArgs) => mask = eventArgs.interruptMask;
            board.WatchdogEventReceived += source => watchdog.Set();

            Assert.Equal(0, board.SetBoardIntRoutine());
            PCIe1516Stub_RaiseDigitalOutputInterrupt(0, 0x24);
            Assert.Equal(0x24u, mask);
            Assert.Equal(0, board.InitAndStartWatchdog(10, 1));
            // A watchdog run-down also reaches WatchdogEventReceived, and Wait returns false if 2
            // s pass without it.
            Assert.True(watchdog.Wait(2000));

            // Once the routine is removed, mask 0x1 never reaches the handler and mask keeps 0x24.
            Assert.Equal(0, board.ResetBoardIntRoutine());
            PCIe1516Stub_RaiseDigitalOutputInterrupt(0, 0x1);
            Assert.Equal(0x24u, mask);
        }

        [Fact]
        public void FailingCallReportsItsFault()
        {
            PCIe1516 board = PCIe1516.OpenBoard(0);

            // Only channels 0 to 7 exist, so 8 fails and the error text names the channel.
            Assert.NotEqual(0, board.Set1DigitalOutputOn(8));
            Assert.Contains("channel", board.GetLastError());
        }

        [Fact]
        public void IdentifiesBoardsAndOpensOneByItsIdentifier()
        {
            byte[] first = new byte[64], second = new byte[64];
            uint ui, device, bus, base0, base1, base2, base3, firstBase;
            byte interrupt;
            IntPtr handle;

            // The 64-byte buffer receives the zero-padded identifier, and firstBase keeps board
            // 0's first base address to compare with board 1's.
            Assert.Equal(0, DllImport.i_PCIe1516_GetBoardInformation(0, 64, first, out ui, out device, out bus, out firstBase, out base1, out base2, out base3, out interrupt));
            Assert.Equal(0, DllImport.i_PCIe1516_GetBoardInformation(1, 64, second, out ui, out device, out bus, out base0, out base1, out base2, out base3, out interrupt));
            Assert.NotEqual(firstBase, base0);
            // Trailing zeros are trimmed because the buffer is longer than the identifier.
            Assert.Equal("PCIe1516-1", Encoding.ASCII.GetString(second).TrimEnd('\0'));

            Assert.Equal(0, DllImport.i_PCIe1516_OpenBoardViaIdentifier(second, out handle));
            Assert.Equal(0, DllImport.i_PCIe1516_GetDeviceDriverVersion(handle, out int version));
            // After CloseBoard the handle no longer works, so the next version call fails.
            Assert.Equal(0, DllImport.i_PCIe1516_CloseBoard(handle));
            Assert.NotEqual(0, DllImport.i_PCIe1516_GetDeviceDriverVersion(handle, out version));

            // No board carries this identifier, so opening by it fails.
            Assert.NotEqual(0, DllImport.i_PCIe1516_OpenBoardViaIdentifier(Encoding.ASCII.GetBytes("PCIe1516-7\0"), out handle));
            // A 4-byte identifier buffer is rejected with a nonzero code.
            Assert.NotEqual(0, DllImport.i_PCIe1516_GetBoardInformation(0, 4, new byte[4], out ui, out device, out bus, out base0, out base1, out base2, out base3, out interrupt));
        }
    }
}
