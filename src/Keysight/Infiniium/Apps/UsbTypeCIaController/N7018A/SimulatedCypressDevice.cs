using System;
using System.Collections.Generic;
using System.Linq;

namespace Keysight.Infiniium.Apps.UsbTypeCIaController.N7018A
{
    /// <summary>
    /// The program's own simulated board, used with -CypressSim in place of the board and its
    /// vendor library. It holds everything in memory and computes each answer from what was
    /// written to it: GPIO levels 0 to 18, two I2C devices (0x38 and 0x76) of 64 KiB of registers
    /// each, and a 4 MiB SPI flash that starts erased to 0xFF.
    /// </summary>
    internal class SimulatedCypressDevice : CypressDevice
    {
        private const int NumGpios = 19;
        private const int I2cRegisterSpace = 0x10000;
        private const int SpiFlashSize = 4 * 1024 * 1024;

        private readonly int[] mGpioLevels = new int[NumGpios];
        private readonly Dictionary<byte, byte[]> mI2cRegisters = new Dictionary<byte, byte[]>
        {
            { 0x38, new byte[I2cRegisterSpace] },
            { 0x76, new byte[I2cRegisterSpace] },
        };
        private readonly byte[] mSpiFlash = Enumerable.Repeat((byte)0xFF, SpiFlashSize).ToArray();

        internal override int GetGpio(int gpio)
        {
            return mGpioLevels[GpioIndex(gpio)];
        }

        internal override void SetGpio(int gpio, int value)
        {
            mGpioLevels[GpioIndex(gpio)] = value;
        }

        /// <summary>
        /// Reading goes on from register to register, wrapping at the end of the register space.
        /// </summary>
        internal override byte[] I2cRead(byte deviceAddress, uint register, uint numRegisterBytes, uint numBytes, uint timeoutMs)
        {
            byte[] registers = I2cDevice(deviceAddress);
            uint start = SentRegister(register, numRegisterBytes);
            return Enumerable.Range(0, (int)numBytes).Select(i => registers[(start + i) % I2cRegisterSpace]).ToArray();
        }

        internal override void I2cWrite(byte deviceAddress, uint register, uint numRegisterBytes, byte[] bytes, uint timeoutMs)
        {
            byte[] registers = I2cDevice(deviceAddress);
            uint start = SentRegister(register, numRegisterBytes);
            for (int i = 0; i < bytes.Length; ++i)
            {
                registers[(start + i) % I2cRegisterSpace] = bytes[i];
            }
        }

        internal override byte[] SpiFlashRead(uint address, uint numBytes, uint timeoutMs)
        {
            CheckFlashRange(address, numBytes);
            return mSpiFlash.Skip((int)address).Take((int)numBytes).ToArray();
        }

        /// <summary>
        /// Like NOR flash, programming only clears bits; erasing sets them again.
        /// </summary>
        internal override void SpiFlashProgram(uint address, byte[] bytes, uint timeoutMs)
        {
            CheckFlashRange(address, (uint)bytes.Length);
            for (int i = 0; i < bytes.Length; ++i)
            {
                mSpiFlash[address + i] &= bytes[i];
            }
        }

        internal override void SpiFlashErase(uint address, uint numBytes, uint timeoutMs)
        {
            CheckFlashRange(address, numBytes);
            uint start = address - address % SpiFlashSectorSize;
            uint end = Math.Min(SpiFlashSize, (address + numBytes + SpiFlashSectorSize - 1) / SpiFlashSectorSize * SpiFlashSectorSize);
            for (uint i = start; i < end; ++i)
            {
                mSpiFlash[i] = 0xFF;
            }
        }

        internal override void Close()
        {
        }

        private static int GpioIndex(int gpio)
        {
            if (gpio < 0 || gpio >= NumGpios)
                throw new InvalidOperationException("GPIO " + gpio + " does not exist on the board");
            return gpio;
        }

        private byte[] I2cDevice(byte deviceAddress)
        {
            byte[] registers;
            if (mI2cRegisters.TryGetValue(deviceAddress, out registers) == false)
                throw new InvalidOperationException("I2C device 0x" + deviceAddress.ToString("X2") + " did not acknowledge");
            return registers;
        }

        /// <summary>
        /// The register that the bytes sent on the bus name.
        /// </summary>
        private static uint SentRegister(uint register, uint numRegisterBytes)
        {
            return RegisterBytes(register, numRegisterBytes).Aggregate(0u, (value, b) => (value << 8) | b);
        }

        private static void CheckFlashRange(uint address, uint numBytes)
        {
            if ((ulong)address + numBytes > SpiFlashSize)
                throw new InvalidOperationException("The range goes beyond the 4 MiB SPI flash");
        }
    }
}
