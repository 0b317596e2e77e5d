/*
 * Wraps the native PCIe1516.dll for .NET. The DllImport class declares its exported C functions
 * through P/Invoke. The PCIe1516 class holds one opened board's device handle and passes it to the
 * hardware calls. Callers get an instance from OpenBoard, which counts the boards, range-checks
 * the index and opens the board. The hardware methods return the native short status widened to
 * int, and OpenBoard treats any nonzero status as failure. Interrupts reach the class through a
 * delegate built in the constructor and registered by SetBoardIntRoutine; they are split by source
 * bits into digital-output and watchdog events.
 */
using System;
using System.Runtime.InteropServices;

namespace PCIe1516_NET
{
    /// <summary>
    /// Payload of DigitalOutputEventReceived. Each board object creates one instance and reuses it
    /// for every digital-output interrupt, so interruptMask is overwritten by the next one.
    /// </summary>
    public class DigitalOutputEventArgs
    {
        //! Interrupt source mask. 
        public uint interruptMask;
    }

    /// <summary>
    /// Raw P/Invoke declarations for PCIe1516.dll. The i_ functions return a short status code.
    /// Calls made after opening a board take the IntPtr handle produced by one of the Open
    /// functions.
    /// </summary>
    public class DllImport
    {
        //
        // BOARD ALL
        //
        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_GetNumberOfBoards")]
        public static extern short i_PCIe1516_GetNumberOfBoards(
            out byte pb_NbrOfBoards);

        /// <summary>
        /// pc_Identifier is a buffer the caller allocates, and its length is passed separately in
        /// dw_IdentifierStringSize, because a byte[] reaches native code as a bare pointer with no
        /// length. The out parameters are filled by the driver for the board at b_BoardIndex.
        /// </summary>
        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_GetBoardInformation")]
        public static extern short i_PCIe1516_GetBoardInformation(
          byte          b_BoardIndex,
          uint          dw_IdentifierStringSize,
          byte[]        pc_Identifier,
          out uint      pdw_UINumber,
          out uint      pdw_DeviceNumber,
          out uint      pdw_BusNumber,
          out uint      pdw_BaseAddress0,
          out uint      pdw_BaseAddress1,
          out uint      pdw_BaseAddress2,
          out uint      pdw_BaseAddress3,
          out byte      pb_Interrupt);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_OpenBoardViaIndex")]
        public static extern short i_PCIe1516_OpenBoardViaIndex(
            byte b_BoardIndex,
            out IntPtr ph_DeviceHandle);

        /// <summary>
        /// The identifier is passed as a raw byte buffer with no length argument, so the caller
        /// must supply exactly the bytes the driver reads.
        /// </summary>
        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_OpenBoardViaIdentifier")]
        public static extern short i_PCIe1516_OpenBoardViaIdentifier(
            byte[] pc_Identifier,
            out IntPtr ph_DeviceHandle);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_CloseBoard")]
        public static extern short i_PCIe1516_CloseBoard(
            IntPtr h_DeviceHandle);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_GetDLLVersion")]
        public static extern short i_PCIe1516_GetDLLVersion(
            out int pdw_Version);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_GetDeviceDriverVersion")]
        public static extern short i_PCIe1516_GetDeviceDriverVersion(
            IntPtr h_DeviceHandle,
            out int pdw_Version);

        /// <summary>
        /// Declared as returning IntPtr instead of string, so the interop marshaller does not take
        /// ownership of the native text. PCIe1516.GetLastError converts it to a managed string.
        /// </summary>
        [DllImport("PCIe1516.dll", EntryPoint = "pc_PCIe1516_GetLastError")]
        public static extern IntPtr pc_PCIe1516_GetLastError(
            IntPtr h_DeviceHandle);

        /// <summary>
        /// The delegate is turned into a native function pointer, which does not keep the delegate
        /// alive. The managed side must hold a reference for as long as the routine stays
        /// registered, and the wrapper does this with its interruptFunctionHandler field.
        /// </summary>
        [DllImport("PCIe1516.dll", EntryPoint = "i_PCIe1516_SetBoardIntRoutine")]
        public static extern short i_PCIe1516_SetBoardIntRoutine(
            IntPtr h_DeviceHandle,
            [MarshalAs(UnmanagedType.FunctionPtr)] InterruptFunctionEventHandler interruptFunction);

        [DllImport("PCIe1516.dll", EntryPoint = "i_PCIe1516_ResetBoardIntRoutine")]
        public static extern short i_PCIe1516_ResetBoardIntRoutine(
            IntPtr h_DeviceHandle);
        //
        // BOARD DIGITAL INPUTS
        //
        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Read1DigitalInput")]
        public static extern short i_PCIe1516_Read1DigitalInput(
            IntPtr      deviceHandle,
            byte        channel,
            out byte    value);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Read4DigitalInputs")]
        public static extern short i_PCIe1516_Read4DigitalInputs(
            IntPtr      deviceHandle,
            byte        port,
            out byte    value);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Read8DigitalInputs")]
        public static extern short i_PCIe1516_Read8DigitalInputs(
            IntPtr      deviceHandle,
            out byte    value);
        //
        // BOARD DIGITAL OUTPUTS
        //
        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_SetDigitalOutputMemoryOn")]
        public static extern short i_PCIe1516_SetDigitalOutputMemoryOn(
            IntPtr deviceHandle);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_SetDigitalOutputMemoryOff")]
        public static extern short i_PCIe1516_SetDigitalOutputMemoryOff(
            IntPtr deviceHandle);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Set1DigitalOutputOn")]
        public static extern short i_PCIe1516_Set1DigitalOutputOn(
            IntPtr  deviceHandle,
            byte    channel);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Set1DigitalOutputOff")]
        public static extern short i_PCIe1516_Set1DigitalOutputOff(
            IntPtr  deviceHandle,
            byte    channel);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Set4DigitalOutputsOn")]
        public static extern short i_PCIe1516_Set4DigitalOutputsOn(
            IntPtr  deviceHandle,
            byte    port,
            byte    mask);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Set4DigitalOutputsOff")]
        public static extern short i_PCIe1516_Set4DigitalOutputsOff(
            IntPtr  deviceHandle,
            byte    port,
            byte    mask);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Set8DigitalOutputsOn")]
        public static extern short i_PCIe1516_Set8DigitalOutputsOn(
            IntPtr  deviceHandle,
            byte    mask);


        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Set8DigitalOutputsOff")]
        public static extern short i_PCIe1516_Set8DigitalOutputsOff(
            IntPtr  deviceHandle,
            byte    mask);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_SetAllDigitalOutputs")]
        public static extern short i_PCIe1516_SetAllDigitalOutputs(
            IntPtr  deviceHandle,
            byte    mask);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Get1DigitalOutputStatus")]
        public static extern short i_PCIe1516_Get1DigitalOutputStatus(
            IntPtr      deviceHandle,
            byte        channel,
            out byte    status);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Get4DigitalOutputStatus")]
        public static extern short i_PCIe1516_Get4DigitalOutputStatus(
            IntPtr      deviceHandle,
            byte        port,
            out byte    status);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_Get8DigitalOutputsStatus")]
        public static extern short i_PCIe1516_Get8DigitalOutputsStatus(
            IntPtr      deviceHandle,
            out byte    status);
        
        //
        // WATCHDOG
        //
        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_InitAndStartWatchdog")]
        public static extern short i_PCIe1516_InitAndStartWatchdog(
            IntPtr  deviceHandle,
            UInt16  reloadValue,
            byte    timeBase);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_ReadWatchdogValue")]
        public static extern short i_PCIe1516_ReadWatchdogValue(
            IntPtr      deviceHandle,
            out UInt16  value);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_ReadWatchdogStatus")]
        public static extern short i_PCIe1516_ReadWatchdogStatus(
            IntPtr      deviceHandle,
            out byte    status,
            out byte    softwareTriggerStatus);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_TriggerWatchdog")]
        public static extern short i_PCIe1516_TriggerWatchdog(
            IntPtr  deviceHandle);

        [DllImport("PCIe1516.dll", EntryPoint="i_PCIe1516_StopAndReleaseWatchdog")]
        public static extern short i_PCIe1516_StopAndReleaseWatchdog(
            IntPtr deviceHandle);

        /// <summary>
        /// Callback signature the driver invokes. Cdecl must match the native calling convention,
        /// or the stack is cleaned up by the wrong side and the callback corrupts it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void InterruptFunctionEventHandler(IntPtr handle, byte overflow, uint source, uint mask, IntPtr args, uint argsSize);
    }

    /// <summary>
    /// One instance stands for one opened board. The private constructor means instances come only
    /// from OpenBoard, and the stored handle is closed when the object is finalized.
    /// </summary>
    public class PCIe1516
    {
        /// <summary>
        /// Subscribers run synchronously inside InterruptFunction, during the native callback, when
        /// source bit 0x1 is set.
        /// </summary>
        public delegate void DigitalOutputEventHandler(object source, DigitalOutputEventArgs eventArgs);
        public event DigitalOutputEventHandler DigitalOutputEventReceived;
        /// <summary>
        /// Raised from inside InterruptFunction when source bit 0x2 is set. No arguments are passed
        /// beyond the sender.
        /// </summary>
        public delegate void WatchdogEventHandler(object source);
        public event WatchdogEventHandler WatchdogEventReceived;

        /// <summary>
        /// Stays -1 until OpenBoard stores the index it opened, and the finalizer sets it back to
        /// -1.
        /// </summary>
        private int index;
        /// <summary>
        /// Stays IntPtr.Zero until OpenBoard stores the handle from i_PCIe1516_OpenBoardViaIndex.
        /// The hardware methods pass it through unchanged.
        /// </summary>
        private IntPtr handle;
        /// <summary>
        /// Holds the delegate given to the driver for the lifetime of this object, so the garbage
        /// collector cannot reclaim it while the native function pointer built from it may still be
        /// called.
        /// </summary>
        private DllImport.InterruptFunctionEventHandler interruptFunctionHandler = null;
        /// <summary>
        /// A single shared instance, reused for every digital-output interrupt instead of
        /// allocating a new one per callback.
        /// </summary>
        private DigitalOutputEventArgs digitalOutputEventArgs;


        // The constructor is private to enforce the factory pattern.
        private PCIe1516()
        {
            // These defaults mark the object as not yet tied to a board. OpenBoard replaces both
            // through its object initializer, which runs right after this constructor.
            index = -1;
            handle = IntPtr.Zero;

            digitalOutputEventArgs = new DigitalOutputEventArgs();

            // Binds the callback to this instance's InterruptFunction, so each board's interrupts
            // raise that board's own events.
            interruptFunctionHandler = new DllImport.InterruptFunctionEventHandler(InterruptFunction);

            GC.KeepAlive(interruptFunctionHandler);
        }

        // Destructor to ensure that resources are cleaned up.
        ~PCIe1516()
        {
            // The board is released here, when the garbage collector finalizes the object, and the
            // status returned by CloseBoard is not checked.
            DllImport.i_PCIe1516_CloseBoard(handle);

            index = -1;
            handle = IntPtr.Zero;
        }

        // Factory method to create instances of the class. 
        public static PCIe1516 OpenBoard(int index)
        {
            IntPtr handle = IntPtr.Zero;
            // The boards are counted first so the index can be range-checked before it is narrowed
            // to a byte. With 2 boards, index 1 is passed on as (byte)1, while index 2 or -1
            // returns null.
            int numberOfBoards = PCIe1516.GetBoardCount();
            // -1 is GetBoardCount's failure value and is distinct from a valid count of zero. With
            // zero boards, every index then fails the range check below.
            if (numberOfBoards == -1)
            {
                // Failures are reported on the console and through a null result rather than by
                // throwing, so callers must check for null.
                Console.WriteLine("GetBoardCount failed!");
                return null;
            }

            if (index < 0 || index >= numberOfBoards)
            {
                Console.WriteLine("Invalid index!");
                return null;
            }


            // Any nonzero status counts as failure. The handle value is then discarded and no
            // object is created, so the finalizer never runs for a board that failed to open.
            if (DllImport.i_PCIe1516_OpenBoardViaIndex((byte)index, out handle) != 0)
            {
                Console.WriteLine("i_PCIe1516_OpenBoardViaIndex failed!");
                return null;
            }

            // The object initializer overwrites the constructor's -1 and IntPtr.Zero defaults with
            // the opened index and handle.
            return new PCIe1516 { index = index, handle = handle };
        }

        // Static method to get the number of available PCIe1516 boards
        // after this function is called the opened boards are identified via this index number
        public static int GetBoardCount()
        {
            // The byte out value limits the count to 0..255. Widening it to int leaves -1 free to
            // signal a nonzero driver status.
            byte numberOfBoards = 0;
            if (DllImport.i_PCIe1516_GetNumberOfBoards(out numberOfBoards) != 0)
            {
                return -1;
            }

            return numberOfBoards;
        }

        // Returns the last error message reported by the driver for this board
        public string GetLastError()
        {
            // Reads the driver's error text for this handle as an ANSI string. If the driver
            // returns a null pointer, PtrToStringAnsi gives null.
            return Marshal.PtrToStringAnsi(DllImport.pc_PCIe1516_GetLastError(handle));
        }

        // Interrupt management
        protected virtual void OnDigitalOutputEventReceived(DigitalOutputEventArgs eventArgs)
        {
            // The subscriber check is needed because invoking an event with no handlers attached
            // would throw NullReferenceException.
            if (DigitalOutputEventReceived != null)
            {
                DigitalOutputEventReceived(this, eventArgs);
            }
        }
        /// <summary>
        /// Being protected virtual, this lets a derived class intercept watchdog interrupts before
        /// subscribers see them.
        /// </summary>
        protected virtual void OnWatchdogEventReceived()
        {
            if (WatchdogEventReceived != null)
            {
                WatchdogEventReceived(this);
            }
        }
        // Interrupt handler function
        private void InterruptFunction(IntPtr handle, byte overflow, uint source, uint mask, IntPtr args, uint argsSize)
        {
            // source is a bit mask and the two bits are tested independently. A callback with
            // source 0x3 raises the digital-output event first and then the watchdog event, and
            // other bits raise nothing. Within this method, the handle parameter hides the field
            // of the same name.
            if ((source & 0x00000001) != 0)
            {
                // With source 0x1 and mask 0x05, subscribers receive interruptMask 0x05. Because
                // the args object is shared, a subscriber that keeps the reference will later see
                // the next interrupt's mask.
                digitalOutputEventArgs.interruptMask = mask;
                OnDigitalOutputEventReceived(digitalOutputEventArgs);
            }
            if ((source & 0x00000002) != 0)
            {
                OnWatchdogEventReceived();
            }
        }

        public int SetBoardIntRoutine()
        {
            // Neither event is ever raised except through the delegate registered here, so
            // subscribers receive nothing until this call returns status 0.
            return DllImport.i_PCIe1516_SetBoardIntRoutine(handle, interruptFunctionHandler);
        }

        public int ResetBoardIntRoutine()
        {
            // Unregisters the routine for this handle. The delegate field stays referenced either
            // way, so registering again later reuses the same delegate.
            return DllImport.i_PCIe1516_ResetBoardIntRoutine(handle);
        }

        //
        // BOARD DIGITAL INPUTS
        //
        public int Read1DigitalInput(byte channel, out byte value)
        {
            // channel is passed to the driver unchecked, and value holds whatever the driver
            // wrote, which is meaningful only when the returned status is zero.
            return DllImport.i_PCIe1516_Read1DigitalInput(
                                handle,
                                channel,
                                out value);
        }

        public int Read4DigitalInputs(byte port, out byte value)
        {
            // port is passed unchecked, and the group's state comes back as a single byte in
            // value.
            return DllImport.i_PCIe1516_Read4DigitalInputs(
                                handle,
                                port,
                                out value);
        }

        public int Read8DigitalInputs(out byte value)
        {
            // No channel or port is given, and the whole input state is returned in one byte.
            return DllImport.i_PCIe1516_Read8DigitalInputs(
                                handle,
                                out value);
        }

        //
        // BOARD DIGITAL OUTPUTS
        //
        public int SetDigitalOutputMemoryOn()
        {
            // Takes only the handle, and the driver status is returned unchanged apart from
            // widening to int.
            return DllImport.i_PCIe1516_SetDigitalOutputMemoryOn(
                                handle);
        }
        public int SetDigitalOutputMemoryOff()
        {
            return DllImport.i_PCIe1516_SetDigitalOutputMemoryOff(
                                handle);
        }
        /// <summary>
        /// The output setters share one pattern: the arguments go to the driver unchecked and the
        /// short status comes back as int, with zero as success in the convention OpenBoard uses.
        /// </summary>
        public int Set1DigitalOutputOn(byte channel)
        {
            return DllImport.i_PCIe1516_Set1DigitalOutputOn(
                                handle,
                                channel);
        }

        public int Set1DigitalOutputOff(byte channel)
        {
            return DllImport.i_PCIe1516_Set1DigitalOutputOff(
                                handle,
                                channel);
        }

        public int Set4DigitalOutputsOn(byte port, byte mask)
        {
            // port and mask are forwarded as they are, and which bits of the byte mask take effect
            // is decided by the driver.
            return DllImport.i_PCIe1516_Set4DigitalOutputsOn(   
                                handle,
                                port,
                                mask);
        }
        public int Set4DigitalOutputsOff(byte port, byte mask)
        {
            return DllImport.i_PCIe1516_Set4DigitalOutputsOff(
                                handle,
                                port,
                                mask);
        }
        public int Set8DigitalOutputsOn(byte mask)
        {
            return DllImport.i_PCIe1516_Set8DigitalOutputsOn(
                                handle,
                                mask);
        }


        public int Set8DigitalOutputsOff(byte mask)
        {
            return DllImport.i_PCIe1516_Set8DigitalOutputsOff(
                                handle,
                                mask);
        }

        /// <summary>
        /// Passes a single mask byte for all outputs, unlike the On/Off pairs, which each take a
        /// mask of the outputs they change.
        /// </summary>
        public int SetAllDigitalOutputs(byte mask)
        {
            return DllImport.i_PCIe1516_SetAllDigitalOutputs(
                                handle,
                                mask);
        }
        
        /// <summary>
        /// The status out value is valid only when the returned code is zero.
        /// </summary>
        public int Get1DigitalOutputStatus(byte channel, out byte status)
        {
            return DllImport.i_PCIe1516_Get1DigitalOutputStatus(
                                handle,
                                channel,
                                out status);
        }

        public int Get4DigitalOutputStatus(byte port, out byte status)
        {
            return DllImport.i_PCIe1516_Get4DigitalOutputStatus(   
                                handle,
                                port,
                                out status);
        }

        public int Get8DigitalOutputsStatus(out byte status)
        {
            return DllImport.i_PCIe1516_Get8DigitalOutputsStatus(
                                handle,
                                out status);
        }

        //
        // WATCHDOG
        //
        public int InitAndStartWatchdog(UInt16 reloadValue, byte timeBase)
        {
            // reloadValue is a 16-bit count (0..65535) and timeBase a byte, and both are passed
            // unchanged. The driver interprets their units.
            return DllImport.i_PCIe1516_InitAndStartWatchdog(
                                handle,
                                reloadValue,
                                timeBase);
        }

        public int ReadWatchdogValue(out UInt16 value)
        {
            return DllImport.i_PCIe1516_ReadWatchdogValue(
                                handle,
                                out value);
        }

        /// <summary>
        /// Both status bytes are filled by one driver call, so they describe the same moment.
        /// </summary>
        public int ReadWatchdogStatus(out byte status, out byte softwareTriggerStatus)
        {
            return DllImport.i_PCIe1516_ReadWatchdogStatus(
                                handle,
                                out status,
                                out softwareTriggerStatus);
        }

        /// <summary>
        /// Forwards the handle only. Any watchdog interrupt that follows arrives through
        /// InterruptFunction as source bit 0x2.
        /// </summary>
        public int TriggerWatchdog()
        {
            return DllImport.i_PCIe1516_TriggerWatchdog(handle);
        }
        
        public int StopAndReleaseWatchdog()
        {
            // Counterpart of InitAndStartWatchdog for the same handle.
            return DllImport.i_PCIe1516_StopAndReleaseWatchdog(
                                handle);
        }
    }
}
