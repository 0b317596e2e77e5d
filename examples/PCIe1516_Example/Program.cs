/*
 * Runs one pass over the first board. It subscribes to both interrupt events and installs the
 * interrupt routine, then switches some outputs on and reads the outputs and inputs back. It then
 * lets a short watchdog run down, provokes a failing call, and removes the routine before exit.
 */
using System;
using System.Threading;
using PCIe1516_NET;

namespace PCIe1516_Example
{
    public class Program
    {
        public static int Main()
        {
            Console.WriteLine("Boards found: " + PCIe1516.GetBoardCount());

            PCIe1516 board = PCIe1516.OpenBoard(0);
            // OpenBoard yields null when no board has that index, so exit code 1 means board 0
            // could not be opened.
            if (board == null)
            {
                return 1;
            }

            ManualResetEventSlim watchdogRanDown = new ManualResetEventSlim();
            board.DigitalOutputEventReceived += (source, eventArgs) =>
                Console.WriteLine("Digital output interrupt, mask 0x" + eventArgs.interruptMask.ToString("X"));
            board.WatchdogEventReceived += source =>
            {
                Console.WriteLine("Watchdog interrupt: the watchdog ran down");
                watchdogRanDown.Set();
            };
            // Both handlers are attached before the routine is installed, so the first interrupt
            // already finds them.
            Console.WriteLine("SetBoardIntRoutine: " + board.SetBoardIntRoutine());

            byte status;
            board.SetDigitalOutputMemoryOn();
            board.Set1DigitalOutputOn(0);
            // With memory on, channel 0 stays on and port 1 with 0x3 adds bits 4 and 5, so the
            // status reads 0x31.
            board.Set4DigitalOutputsOn(1, 0x3);
            board.Get8DigitalOutputsStatus(out status);
            Console.WriteLine("Outputs: 0x" + status.ToString("X2"));

            byte inputs;
            board.Read8DigitalInputs(out inputs);
            Console.WriteLine("Inputs: 0x" + inputs.ToString("X2"));

            // 50 ms watchdog, left to run down.
            board.InitAndStartWatchdog(50, 1);
            // The wait is capped at 2 s and its result is ignored, so the program goes on even if
            // the event never comes.
            watchdogRanDown.Wait(2000);
            board.Get8DigitalOutputsStatus(out status);
            Console.WriteLine("Outputs after the watchdog: 0x" + status.ToString("X2"));

            // Only channels 0 to 7 exist, so channel 9 gives a nonzero code and GetLastError holds
            // the reason.
            if (board.Set1DigitalOutputOn(9) != 0)
            {
                Console.WriteLine("Set1DigitalOutputOn(9) failed: " + board.GetLastError());
            }

            board.ResetBoardIntRoutine();
            return 0;
        }
    }
}
