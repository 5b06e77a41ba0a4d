// Stand-in for the Reflecta library's client (a serial RPC link to Arduino boards), which no
// registry serves. Only the members this project calls: it opens the serial port, sends frames
// (see Frame.cs), asks the board for its interfaces and firmware version, and routes a dynamic
// call such as stop() to the interface object that has that method.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Reflecta.EventArgs;

namespace Reflecta
{
    public class ReflectaClient : DynamicObject, IDisposable
    {
        private const int AnswerTimeoutMilliseconds = 1000;
        private readonly Stream _port;
        private readonly string _name;
        private readonly Thread _reader;
        private readonly object _writeLock = new object();
        private readonly ConcurrentDictionary<byte, TaskCompletionSource<byte[]>> _pending = new ConcurrentDictionary<byte, TaskCompletionSource<byte[]>>();
        private volatile bool _disposed;

        public ReflectaClient(string portName)
        {
            _name = portName;
            _port = Frame.OpenPort(portName);
            _reader = new Thread(Read) { IsBackground = true, Name = "Reflecta " + portName };
            _reader.Start();
        }

        /// <summary>
        /// The board's interfaces by name, each with the object that speaks it (null for a name
        /// no loaded class implements); null until detection gets an answer.
        /// </summary>
        public Dictionary<string, ReflectaInterfaceBase> Interfaces { get; private set; }

        public event EventHandler<StringEventArgs> ConnectionClosed;
        public event EventHandler<CommunicationsException> CommunicationsError;

        public void SendFrame(byte[] payload)
        {
            try
            {
                var frame = Frame.Encode(payload);
                lock (_writeLock)
                {
                    _port.Write(frame, 0, frame.Length);
                    _port.Flush();
                }
            }
            catch (Exception e) when (e is IOException || e is InvalidOperationException || e is TimeoutException)
            {
                CommunicationsError?.Invoke(this, new CommunicationsException(e.Message, e));
            }
        }

        /// <summary>
        /// Asks the board which interfaces it has ("name=offset;..."), and fills Interfaces;
        /// null when the board does not answer.
        /// </summary>
        public async Task<Dictionary<string, ReflectaInterfaceBase>> DetectInterfaces()
        {
            var answer = await Request(Frame.QueryInterfaces);
            if (answer == null)
                return Interfaces = null;
            var interfaces = new Dictionary<string, ReflectaInterfaceBase>();
            foreach (var entry in Encoding.ASCII.GetString(answer).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = entry.Split('=');
                if (parts.Length != 2 || !byte.TryParse(parts[1], out var offset)) continue;
                var type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType("Reflecta.Interfaces." + parts[0]))
                    .FirstOrDefault(t => t != null && typeof(ReflectaInterfaceBase).IsAssignableFrom(t));
                var iface = type == null ? null : (ReflectaInterfaceBase)Activator.CreateInstance(type);
                iface?.Attach(this, offset);
                interfaces[parts[0]] = iface;
            }
            return Interfaces = interfaces;
        }

        /// <summary>
        /// The firmware version the board reports, or null when it does not answer.
        /// </summary>
        public async Task<string> Version()
        {
            var answer = await Request(Frame.FirmwareVersion);
            return answer == null ? null : Encoding.ASCII.GetString(answer);
        }

        public void keepAlive() => SendFrame(new[] { Frame.KeepAlive });

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (var iface in Interfaces?.Values ?? Enumerable.Empty<ReflectaInterfaceBase>())
            {
                var method = iface?.GetType().GetMethods().FirstOrDefault(m => m.Name == binder.Name && m.GetParameters().Length == args.Length);
                if (method != null)
                {
                    result = method.Invoke(iface, args);
                    return true;
                }
            }
            result = null;
            return false;
        }

        private async Task<byte[]> Request(byte function)
        {
            var answer = _pending.GetOrAdd(function, _ => new TaskCompletionSource<byte[]>());
            SendFrame(new[] { function });
            var done = await Task.WhenAny(answer.Task, Task.Delay(AnswerTimeoutMilliseconds));
            _pending.TryRemove(function, out _);
            return done == answer.Task ? answer.Task.Result : null;
        }

        private void Read()
        {
            foreach (var payload in Frame.ReadFrames(_port, () => _disposed))
                if (payload.Length >= 2 && payload[0] == Frame.Response && _pending.TryGetValue(payload[1], out var answer))
                    answer.TrySetResult(payload.Skip(2).ToArray());
            if (!_disposed)
                ConnectionClosed?.Invoke(this, new StringEventArgs($"{_name} closed"));
        }

        public void Dispose()
        {
            _disposed = true;
            _port.Close();
            _reader.Join(1000);
        }
    }

    /// <summary>
    /// The base of a board interface's class: the client it speaks through and the offset the
    /// board gave its functions.
    /// </summary>
    public abstract class ReflectaInterfaceBase
    {
        protected ReflectaClient _client;
        protected byte _interfaceOffset;

        internal void Attach(ReflectaClient client, byte offset)
        {
            _client = client;
            _interfaceOffset = offset;
        }
    }
}

namespace Reflecta.EventArgs
{
    public class StringEventArgs : System.EventArgs
    {
        public StringEventArgs(string message) { Message = message; }
        public string Message { get; }
    }

    public class CommunicationsException : System.Exception
    {
        public CommunicationsException(string message, System.Exception inner) : base(message, inner) { }
    }
}
