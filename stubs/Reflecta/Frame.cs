// Part of the stand-in for the Reflecta library (a serial RPC link to Arduino boards), which no
// registry serves. The frame format is the stand-in's own: SLIP framing (END 0xC0, ESC 0xDB)
// around the payload and a one-byte XOR checksum of it. A request payload is
// [function, arguments...]; the board answers [Response, function, data...].
using System.Collections.Generic;

namespace Reflecta
{
    public static class Frame
    {
        public const byte QueryInterfaces = 0x00;
        public const byte FirmwareVersion = 0x01;
        public const byte KeepAlive = 0x02;
        public const byte Response = 0xFF;
        /// <summary>The board gives its interfaces offsets from here on.</summary>
        public const byte FirstInterfaceOffset = 0x10;

        /// <summary>
        /// Opens a serial port as a stream whose reads time out after 200 ms. Mono can't open a
        /// pseudo-terminal as a SerialPort (it sets the DTR line, which a pseudo-terminal
        /// refuses), so off Windows the device is opened as a file, whose reads block.
        /// </summary>
        public static System.IO.Stream OpenPort(string portName)
        {
            if (System.Environment.OSVersion.Platform == System.PlatformID.Unix)
                return new DeviceStream(portName);
            var port = new System.IO.Ports.SerialPort(portName, 115200) { ReadTimeout = 200 };
            port.Open();
            return port.BaseStream;
        }

        private const byte End = 0xC0, Esc = 0xDB, EscEnd = 0xDC, EscEsc = 0xDD;

        public static byte[] Encode(byte[] payload)
        {
            var bytes = new List<byte> { End };
            byte checksum = 0;
            foreach (var b in payload)
            {
                checksum ^= b;
                Escape(bytes, b);
            }
            Escape(bytes, checksum);
            bytes.Add(End);
            return bytes.ToArray();
        }

        private static void Escape(List<byte> bytes, byte b)
        {
            if (b == End) bytes.AddRange(new[] { Esc, EscEnd });
            else if (b == Esc) bytes.AddRange(new[] { Esc, EscEsc });
            else bytes.Add(b);
        }

        /// <summary>
        /// A serial device opened as two files, one to read and one to write: a single file
        /// stream drops the bytes it has read ahead when it is written to.
        /// </summary>
        private sealed class DeviceStream : System.IO.Stream
        {
            private readonly System.IO.FileStream _read;
            private readonly System.IO.FileStream _write;

            public DeviceStream(string path)
            {
                _read = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite, 1);
                _write = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite, 1);
            }

            public override bool CanRead => true;
            public override bool CanSeek => false;
            public override bool CanWrite => true;
            public override long Length => throw new System.NotSupportedException();
            public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
            public override int Read(byte[] buffer, int offset, int count) => _read.Read(buffer, offset, count);
            public override void Write(byte[] buffer, int offset, int count) => _write.Write(buffer, offset, count);
            public override void Flush() => _write.Flush();
            public override long Seek(long offset, System.IO.SeekOrigin origin) => throw new System.NotSupportedException();
            public override void SetLength(long value) => throw new System.NotSupportedException();

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    _write.Dispose();
                    _read.Dispose();
                }
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// The payloads of the frames read from port, until it closes or stop says so.
        /// </summary>
        public static IEnumerable<byte[]> ReadFrames(System.IO.Stream port, System.Func<bool> stop)
        {
            var decoder = new Decoder();
            while (!stop())
            {
                int b;
                try
                {
                    b = port.ReadByte();
                }
                catch (System.TimeoutException)
                {
                    continue;
                }
                catch (System.Exception e) when (e is System.IO.IOException || e is System.InvalidOperationException || e is System.ObjectDisposedException)
                {
                    yield break;
                }
                if (b < 0)
                    yield break;
                var payload = decoder.Add((byte)b);
                if (payload != null)
                    yield return payload;
            }
        }

        /// <summary>
        /// Collects received bytes into frames.
        /// </summary>
        public class Decoder
        {
            private readonly List<byte> _frame = new List<byte>();
            private bool _escaped;

            /// <summary>
            /// Takes one byte; returns a frame's payload when it completes one with a good
            /// checksum, else null.
            /// </summary>
            public byte[] Add(byte b)
            {
                if (b == End)
                {
                    byte[] payload = null;
                    if (_frame.Count > 1)
                    {
                        byte checksum = 0;
                        foreach (var x in _frame) checksum ^= x;
                        if (checksum == 0) payload = _frame.GetRange(0, _frame.Count - 1).ToArray();
                    }
                    _frame.Clear();
                    _escaped = false;
                    return payload;
                }
                if (_escaped)
                {
                    _frame.Add(b == EscEnd ? End : b == EscEsc ? Esc : b);
                    _escaped = false;
                }
                else if (b == Esc) _escaped = true;
                else _frame.Add(b);
                return null;
            }
        }
    }
}
