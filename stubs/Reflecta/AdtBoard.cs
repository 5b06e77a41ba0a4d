// Stand-in for the ADT board (an Arduino that drives the tracks), for trying and testing the
// drive without one: it serves a wchr1 interface on a serial device, such as one end of a
// pseudo-terminal pair made by socat, answers detection and firmware version in the format of
// Frame.cs, and keeps every other frame it receives.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace Reflecta
{
    public class AdtBoard : IDisposable
    {
        public const byte Wchr1Offset = Frame.FirstInterfaceOffset;
        private readonly Stream _port;
        private readonly Thread _reader;
        private readonly string _version;
        private volatile bool _disposed;

        public AdtBoard(string portName, string version = "ADT stand-in 1.0")
        {
            _version = version;
            _port = Frame.OpenPort(portName);
            _reader = new Thread(Serve) { IsBackground = true, Name = "AdtBoard " + portName };
            _reader.Start();
        }

        /// <summary>
        /// The payloads of the frames received, other than detection and version.
        /// </summary>
        public ConcurrentQueue<byte[]> Received { get; } = new ConcurrentQueue<byte[]>();

        private void Serve()
        {
            foreach (var payload in Frame.ReadFrames(_port, () => _disposed))
            {
                switch (payload[0])
                {
                    case Frame.QueryInterfaces:
                        Answer(payload[0], "wchr1=" + Wchr1Offset);
                        break;
                    case Frame.FirmwareVersion:
                        Answer(payload[0], _version);
                        break;
                    default:
                        Received.Enqueue(payload);
                        break;
                }
            }
        }

        private void Answer(byte function, string text)
        {
            var frame = Frame.Encode(new[] { Frame.Response, function }.Concat(Encoding.ASCII.GetBytes(text)).ToArray());
            _port.Write(frame, 0, frame.Length);
            _port.Flush();
        }

        public void Dispose()
        {
            _disposed = true;
            _port.Close();
            _reader.Join(1000);
        }
    }
}
