/*
 * Wraps the vendor's native USB-Serial library for one board. Open scans the devices and keeps the
 * first whose interfaces 0 and 1 both open; that instance then serves GPIO and I2C calls on the
 * interface 0 handle and SPI flash calls on the interface 1 handle. Every native call returns a
 * status, and Check turns any nonzero status into an exception, so callers see failures as
 * exceptions rather than codes. Flash reads, page programs and sector erases are built as byte
 * commands by SpiCommand and exchanged through SpiTransfer. Writes are wrapped by SpiWriteEnabled,
 * which waits until the flash stops reporting busy. The members are virtual so that a derived
 * class can replace the hardware access.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The Cypress USB-Serial bridge on the board, reached through the vendor's native library:
    /// GPIOs, I2C on interface 0 and the SPI flash on interface 1. A failed call throws with the
    /// library's status in its message.
    /// </summary>
    internal class CypressDevice
    {
        /// <summary>
        /// Erases work on whole sectors of this size, and derived classes can see it.
        /// </summary>
        protected const uint SpiFlashSectorSize = 4096;
        private const string LibraryName = "cyusbserial";
        /// <summary>
        /// Page boundaries fall at multiples of this size, and SpiFlashProgram uses it to size each
        /// chunk.
        /// </summary>
        private const uint SpiFlashPageSize = 256;
        private const byte SpiWriteEnableCommand = 0x06;
        private const byte SpiReadStatusCommand = 0x05;
        private const byte SpiReadCommand = 0x03;
        private const byte SpiPageProgramCommand = 0x02;
        private const byte SpiSectorEraseCommand = 0x20;
        /// <summary>
        /// This is bit 0 of the status register reply; while it is set, the flash is still
        /// finishing an erase or a program.
        /// </summary>
        private const byte SpiWriteInProgressBit = 0x01;

        /// <summary>
        /// The interface 0 handle also carries the GPIO reads and writes; the protected constructor
        /// leaves both handles at zero.
        /// </summary>
        private readonly IntPtr mI2cHandle;
        private readonly IntPtr mSpiHandle;

        /// <summary>
        /// Lets a derived class exist without opening any native handle; the base members would
        /// then pass zero handles to the library.
        /// </summary>
        protected CypressDevice()
        {
        }

        private CypressDevice(IntPtr i2cHandle, IntPtr spiHandle)
        {
            mI2cHandle = i2cHandle;
            mSpiHandle = spiHandle;
        }

        /// <summary>
        /// Opens the first device that answers on both interfaces; null, with the reason, when the
        /// library or a board is missing.
        /// </summary>
        internal static CypressDevice Open(out string error)
        {
            try
            {
                byte numDevices;
                // A nonzero status here throws into the general catch below, so the error reads as
                // the call's name and its status.
                Check(CyGetListofDevices(out numDevices), "CyGetListofDevices");
                for (byte deviceNumber = 0; deviceNumber < numDevices; ++deviceNumber)
                {
                    IntPtr i2cHandle, spiHandle;
                    // A device whose interface 0 will not open is skipped, and its interface 1 is
                    // not tried.
                    if (CyOpen(deviceNumber, 0, out i2cHandle) != 0)
                        continue;
                    if (CyOpen(deviceNumber, 1, out spiHandle) == 0)
                    {
                        error = null;
                        return new CypressDevice(i2cHandle, spiHandle);
                    }
                    // Interface 1 failed after interface 0 opened, so the open handle is released
                    // before the next device is tried.
                    CyClose(i2cHandle);
                }
                // This is also reached when the list is empty, since the loop then never runs.
                error = "no device opened on its I2C and SPI interfaces";
            }
            catch (DllNotFoundException)
            {
                // The runtime throws this on the first call into the library when the library
                // cannot be loaded.
                error = "the " + LibraryName + " library could not be loaded";
            }
            catch (Exception exception)
            {
                error = exception.Message;
            }
            return null;
        }

        internal virtual int GetGpio(int gpio)
        {
            byte value;
            // The GPIO number is cast to a byte, so only its low 8 bits reach the library.
            Check(CyGetGpioValue(mI2cHandle, (byte)gpio, out value), "CyGetGpioValue");
            return value;
        }

        internal virtual void SetGpio(int gpio, int value)
        {
            Check(CySetGpioValue(mI2cHandle, (byte)gpio, (byte)value), "CySetGpioValue");
        }

        /// <summary>
        /// Sends the register address without a stop bit, then reads from it.
        /// </summary>
        internal virtual byte[] I2cRead(byte deviceAddress, uint register, uint numRegisterBytes, uint numBytes, uint timeoutMs)
        {
            // In the write phase, the register address goes out without a stop, so the bus is not
            // released before the read that follows.
            I2cTransfer(deviceAddress, RegisterBytes(register, numRegisterBytes), false, false, timeoutMs);
            byte[] bytes = new byte[numBytes];
            // The read phase fills the array in place through the pinned pointer and ends with a
            // stop.
            I2cTransfer(deviceAddress, bytes, true, true, timeoutMs);
            return bytes;
        }

        internal virtual void I2cWrite(byte deviceAddress, uint register, uint numRegisterBytes, byte[] bytes, uint timeoutMs)
        {
            // Address and data go out in one transfer ending with a stop; for example, register
            // 0x12 with one address byte and data {0xAA} sends 0x12, 0xAA.
            I2cTransfer(deviceAddress, RegisterBytes(register, numRegisterBytes).Concat(bytes).ToArray(), false, true, timeoutMs);
        }

        internal virtual byte[] SpiFlashRead(uint address, uint numBytes, uint timeoutMs)
        {
            // The reply is as long as the request. For numBytes 2, the method sends 0x03, three
            // address bytes and two filler zeros, then drops the first four reply bytes, which
            // were clocked in while the command went out.
            return SpiTransfer(SpiCommand(SpiReadCommand, address, new byte[numBytes]), timeoutMs).Skip(4).ToArray();
        }

        /// <summary>
        /// Programs page by page, since a page program wraps at the page's end.
        /// </summary>
        internal virtual void SpiFlashProgram(uint address, byte[] bytes, uint timeoutMs)
        {
            uint offset = 0;
            while (offset < bytes.Length)
            {
                // Each chunk stops at the next page boundary: address 0x1F0 with 40 bytes gives 16
                // bytes up to 0x1FF, then 24 bytes from 0x200. An empty array sends nothing.
                uint count = Math.Min((uint)bytes.Length - offset, SpiFlashPageSize - (address + offset) % SpiFlashPageSize);
                SpiWriteEnabled(SpiCommand(SpiPageProgramCommand, address + offset, bytes.Skip((int)offset).Take((int)count).ToArray()), timeoutMs);
                offset += count;
            }
        }

        /// <summary>
        /// Erases every sector that the range touches.
        /// </summary>
        internal virtual void SpiFlashErase(uint address, uint numBytes, uint timeoutMs)
        {
            // Starts at the sector holding the address and goes on while a sector begins before
            // the range's end; address 5000 with 4000 bytes erases the sectors at 4096 and 8192.
            for (uint sector = address - address % SpiFlashSectorSize; sector < address + numBytes; sector += SpiFlashSectorSize)
            {
                // A sector erase carries only the command and the address, so the data part is
                // empty.
                SpiWriteEnabled(SpiCommand(SpiSectorEraseCommand, sector, new byte[0]), timeoutMs);
            }
        }

        internal virtual void Close()
        {
            CyClose(mI2cHandle);
            CyClose(mSpiHandle);
        }

        /// <summary>
        /// The register address as sent on the bus, most significant byte first.
        /// </summary>
        protected static byte[] RegisterBytes(uint register, uint numRegisterBytes)
        {
            // Byte i holds the register shifted down by 8 times its distance from the last byte:
            // register 0x1234 with 2 bytes gives 0x12, 0x34, and with 0 bytes the array is empty.
            return Enumerable.Range(0, (int)numRegisterBytes).Select(i => (byte)(register >> (8 * ((int)numRegisterBytes - 1 - i)))).ToArray();
        }

        private static byte[] SpiCommand(byte command, uint address, byte[] data)
        {
            // The address goes out as 3 bytes, high byte first, so bits above 24 are dropped;
            // 0x200000 becomes 0x20, 0x00, 0x00.
            return new[] { command, (byte)(address >> 16), (byte)(address >> 8), (byte)address }.Concat(data).ToArray();
        }

        /// <summary>
        /// Enables writing, sends the command and waits while the flash is busy with it.
        /// </summary>
        private void SpiWriteEnabled(byte[] command, uint timeoutMs)
        {
            // Write enable is sent as its own transfer ahead of the command.
            SpiTransfer(new[] { SpiWriteEnableCommand }, timeoutMs);
            SpiTransfer(command, timeoutMs);
            Stopwatch stopwatch = Stopwatch.StartNew();
            // In each status read, byte 0 carries the command and byte 1 comes back as the status
            // register; polling continues until the write-in-progress bit clears.
            while ((SpiTransfer(new byte[] { SpiReadStatusCommand, 0 }, timeoutMs)[1] & SpiWriteInProgressBit) != 0)
            {
                // timeoutMs bounds each transfer and also the total time spent polling.
                if (stopwatch.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException("The SPI flash stayed busy for " + timeoutMs + " ms");
            }
        }

        private unsafe void I2cTransfer(byte deviceAddress, byte[] bytes, bool isRead, bool isStopBit, uint timeoutMs)
        {
            // Pinning keeps the array from moving while the native call holds its address; for an
            // empty array the pointer is null and the length is zero.
            fixed (byte* pointer = bytes)
            {
                // Only the stop flag varies between calls; the NAK flag is always set.
                var config = new CyI2cDataConfig { SlaveAddress = deviceAddress, IsStopBit = isStopBit, IsNakBit = true };
                var buffer = new CyDataBuffer { Buffer = pointer, Length = (uint)bytes.Length };
                if (isRead)
                    Check(CyI2cRead(mI2cHandle, ref config, ref buffer, timeoutMs), "CyI2cRead");
                else
                    Check(CyI2cWrite(mI2cHandle, ref config, ref buffer, timeoutMs), "CyI2cWrite");
            }
        }

        /// <summary>
        /// SPI is full duplex: as many bytes come back as are sent.
        /// </summary>
        private unsafe byte[] SpiTransfer(byte[] writeBytes, uint timeoutMs)
        {
            byte[] readBytes = new byte[writeBytes.Length];
            fixed (byte* writePointer = writeBytes, readPointer = readBytes)
            {
                var writeBuffer = new CyDataBuffer { Buffer = writePointer, Length = (uint)writeBytes.Length };
                var readBuffer = new CyDataBuffer { Buffer = readPointer, Length = (uint)readBytes.Length };
                // The library takes the read buffer before the write buffer, the reverse of this
                // method's parameter order.
                Check(CySpiReadWrite(mSpiHandle, ref readBuffer, ref writeBuffer, timeoutMs), "CySpiReadWrite");
            }
            return readBytes;
        }

        private static void Check(int status, string call)
        {
            // Zero means success; any other status throws with the call's name.
            if (status != 0)
                throw new InvalidOperationException(call + " failed with status " + status);
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order, where the native library
        /// expects them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private unsafe struct CyDataBuffer
        {
            internal byte* Buffer;
            internal uint Length;
            internal uint TransferCount;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct CyI2cDataConfig
        {
            internal byte SlaveAddress;
            /// <summary>
            /// These flags are marshaled as 4-byte Win32 BOOLs rather than single bytes.
            /// </summary>
            [MarshalAs(UnmanagedType.Bool)] internal bool IsStopBit;
            [MarshalAs(UnmanagedType.Bool)] internal bool IsNakBit;
        }

        /// <summary>
        /// Each import uses the Cdecl convention and returns the library's status code.
        /// </summary>
        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CyGetListofDevices(out byte numDevices);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CyOpen(byte deviceNumber, byte interfaceNum, out IntPtr handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CyClose(IntPtr handle);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CyGetGpioValue(IntPtr handle, byte gpioNumber, out byte value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CySetGpioValue(IntPtr handle, byte gpioNumber, byte value);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CyI2cRead(IntPtr handle, ref CyI2cDataConfig dataConfig, ref CyDataBuffer readBuffer, uint timeout);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CyI2cWrite(IntPtr handle, ref CyI2cDataConfig dataConfig, ref CyDataBuffer writeBuffer, uint timeout);

        [DllImport(LibraryName, CallingConvention = CallingConvention.Cdecl)]
        private static extern int CySpiReadWrite(IntPtr handle, ref CyDataBuffer readBuffer, ref CyDataBuffer writeBuffer, uint timeout);
    }
}
