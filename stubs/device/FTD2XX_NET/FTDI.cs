// Stand-in for FTDI's FTD2XX_NET.dll (namespace FTD2XX_NET, class FTDI): the D2XX driver of FTDI
// USB-serial chips, which the units' built-in receivers sit behind. Only the members
// 002_lorriRo/src/lorriRo/Core/IO/SmartSerialPort.cs (FtdiWrapper) calls are here.
// The host has no FTDI chips: the devices are the serial device files listed (separated by ':')
// in the environment variable FTD2XX_DEVICES, e.g. the pty of a device stand-in; device n is the
// n-th file. Without the variable there are no devices.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_INVALID_HANDLE,
            FT_DEVICE_NOT_FOUND,
            FT_DEVICE_NOT_OPENED,
            FT_IO_ERROR
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
            public const byte FT_STOP_BITS_2 = 2;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_NONE = 0;
            public const byte FT_PARITY_ODD = 1;
            public const byte FT_PARITY_EVEN = 2;
            public const byte FT_PARITY_MARK = 3;
            public const byte FT_PARITY_SPACE = 4;
        }

        private FileStream stream;
        private Thread reader;
        private readonly Queue<byte> received = new Queue<byte>();

        private static string[] DevicePaths()
        {
            var list = Environment.GetEnvironmentVariable("FTD2XX_DEVICES");
            return string.IsNullOrEmpty(list) ? new string[0] : list.Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)DevicePaths().Length;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByIndex(uint index)
        {
            var paths = DevicePaths();
            if (index >= paths.Length)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;
            try
            {
                stream = new FileStream(paths[index], FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1, false);
            }
            catch (IOException)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            catch (UnauthorizedAccessException)
            {
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            }
            var s = stream;
            reader = new Thread(() =>
            {
                var buffer = new byte[512];
                try
                {
                    int n;
                    while ((n = s.Read(buffer, 0, buffer.Length)) > 0)
                        lock (received)
                            for (int i = 0; i < n; i++)
                                received.Enqueue(buffer[i]);
                }
                catch (Exception)
                {
                    // The device file was closed.
                }
            }) { IsBackground = true, Name = "FTDI stand-in reader" };
            reader.Start();
            return FT_STATUS.FT_OK;
        }

        // Line settings mean nothing to a pty or file; an open device accepts them.
        public FT_STATUS SetBaudRate(uint baudRate)
        {
            return stream != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetDataCharacteristics(byte dataBits, byte stopBits, byte parity)
        {
            return stream != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS SetDTR(bool enable)
        {
            return stream != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        public FT_STATUS Close()
        {
            if (stream == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            stream.Dispose();
            stream = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, int numBytesToWrite, ref uint numBytesWritten)
        {
            numBytesWritten = 0;
            if (stream == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try
            {
                stream.Write(dataBuffer, 0, numBytesToWrite);
                stream.Flush();
                numBytesWritten = (uint)numBytesToWrite;
                return FT_STATUS.FT_OK;
            }
            catch (IOException)
            {
                return FT_STATUS.FT_IO_ERROR;
            }
        }

        public FT_STATUS GetRxBytesAvailable(ref uint rxQueue)
        {
            lock (received)
                rxQueue = (uint)received.Count;
            return stream != null ? FT_STATUS.FT_OK : FT_STATUS.FT_DEVICE_NOT_OPENED;
        }

        /// <summary>
        /// Returns at once with the bytes already received, at most numBytesToRead.
        /// </summary>
        public FT_STATUS Read(byte[] dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            numBytesRead = 0;
            if (stream == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;
            lock (received)
                while (numBytesRead < numBytesToRead && received.Count > 0)
                    dataBuffer[numBytesRead++] = received.Dequeue();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(out string dataBuffer, uint numBytesToRead, ref uint numBytesRead)
        {
            var bytes = new byte[numBytesToRead];
            var status = Read(bytes, numBytesToRead, ref numBytesRead);
            dataBuffer = System.Text.Encoding.ASCII.GetString(bytes, 0, (int)numBytesRead);
            return status;
        }
    }
}
