using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using Reflecta;
using NLog;
using Reflecta.EventArgs;

namespace DalraNo.IDrive
{
    /// <summary>
    /// Driver for the wchr1 track robot, attached through a serial port.
    /// </summary>
    public class WChr1Drive : IDrive
    {
        private readonly static Logger Logger = LogManager.GetCurrentClassLogger();
        private ReflectaClient _reflecta;
        private dynamic _wchr1;
        private Timer _keepAliveTimer;
        private Timer _modeTimer;

        /// <summary>
        /// Returns true only after a board exposing a wchr1 interface is found and adopted. It
        /// returns false when no matching port exists, the port fails to open, detection finds no
        /// interfaces, or none of them is wchr1.
        /// </summary>
        public async Task<bool> Initialize()
        {
            // https://stackoverflow.com/questions/141505/what-is-the-most-efficient-way-to-retrieve-the-first-key-value-pair-of-a-system/141555#141555
            var portDetailsList = WindowsComPorts.ListComPorts("VID_2341"); // the arduino
            // On an empty port list, FirstOrDefault yields a default pair whose Value is null, so
            // comName ends up null and the port block is skipped.
            var comName = portDetailsList.FirstOrDefault().Value?.ComName;

            if (comName != null)
            {
                ReflectaClient reflecta;
                try
                {
                    reflecta = new ReflectaClient(comName);
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex, $"ReflectaClientManager OpenReflectaPort: {ex.Message} {comName}");
                    return false;
                }
                Logger.Trace($"Interrogating port {comName}");
                Dictionary<string, ReflectaInterfaceBase> interfaces;
                try
                {
                    interfaces = await reflecta.DetectInterfaces();
                }
                catch
                {
                    reflecta.Dispose();
                    throw;
                }
                if (interfaces == null)
                {
                    Logger.Trace("No reflecta interfaces found");
                    reflecta.Dispose();
                    return false;
                }

                // Matches by substring and adopts the client on the first hit, so any interface
                // name containing wchr1 qualifies.
                foreach (var iface in reflecta.Interfaces.Keys)
                    if (iface.Contains("wchr1"))
                    {
                        Logger.Info($"Found wchr1 on {comName}");
                        _reflecta = reflecta;
                        break;
                    }
                // A client that was opened but not adopted is disposed here so the serial port
                // does not stay held.
                if (_reflecta != reflecta)
                    reflecta.Dispose();
            }
            if (_reflecta == null)
            {
                Logger.Debug("No ADT connected");
                return false;
            }
            // Connected is cleared before subscribers get the message, so handlers already see the
            // disconnected state; the field is set so that only this message is raised.
            _reflecta.ConnectionClosed += (_, e) =>
            {
                _connected = false;
                ConnectionClosed?.Invoke(this, new MessageEventArgs(e.Message));
            };
            _reflecta.CommunicationsError += (_, e) =>
            {
                Logger.Warn(e, e.Message);
                CommunicationsError?.Invoke(this, e);
            };
            // _wchr1 is dynamic, so stop, mode, keepAlive and the drive calls are bound by name at
            // run time. A name the board does not expose only fails when that call is made.
            _wchr1 = _reflecta;

            // start the keepalive timer, fires every 333 milliseconds
            _keepAliveTimer = new Timer((_) => { _wchr1.keepAlive(); }, null, 0, 333);
            // ensure the robot is initialized in a stopped state
            _wchr1.stop();
            Logger.Trace("wchr1 initialized");
            if (_wchr1 != null)
            {
                Connected = true;
                return true;
            }
            else
            {
                return false;
            }
        }

        public void Dispose()
        {
            // The link is released before the keepalive timer, and each reference is nulled so a
            // second Dispose does nothing.
            _reflecta?.Dispose();
            _reflecta = null;
            _keepAliveTimer?.Dispose();
            _keepAliveTimer = null;
            _modeTimer?.Dispose();
            _modeTimer = null;
        }

        /// <summary>
        /// Connection state of the wchr1 interface.
        /// </summary>
        public bool Connected
        {
            get => _connected;
            private set
            {
                // Events fire only on an actual change, so setting the same value again raises
                // nothing.
                if (_connected != value)
                {
                    _connected = value;
                    if (_connected)
                    {
                        Logger.Debug("WChr1Drive ConnectionOpened");
                        ConnectionOpened?.Invoke(this, null);
                    }
                    else
                    {
                        Logger.Debug("WChr1Drive ConnectionClosed");
                        ConnectionClosed?.Invoke(this, null);
                    }
                }
            }
        }
        /// <summary>
        /// read-only firmware version from the attached ADT hardware.
        /// </summary>
        public Task<string> Version
        {
            // Before initialization, this returns a completed task holding null instead of calling
            // the hardware.
            get => _wchr1 == null ? Task.FromResult(default(string)) : _wchr1.Version();
        }
        /// <summary>
        /// Read-only text string that identifies the attached ADT hardware
        /// </summary>
        public Task<string> Model
        {
            // This is a fixed name and does not query the board.
            get => Task.FromResult("ADT");
        }
        /// <summary>
        /// Immediately stop the track drive motor.
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            // A false result means the drive was never initialized, and no command was sent.
            if (_wchr1 != null)
            {
                _wchr1.stop();
                return true;
            }
            else
            {
                return false;
            }
        }

        public bool Mode()
        {
            // Stop comes before mode so the switch is issued while the tracks are idle.
            Stop();
            if (_wchr1 != null)
            {
                _wchr1.mode();
                // This is a one-shot timer: it sends stop 250 ms after mode and never repeats. It is
                // kept in a field so that it is not collected before it fires.
                _modeTimer?.Dispose();
                _modeTimer = new Timer((_) => { _wchr1.stop(); }, null, 250, Timeout.Infinite);
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Drive straight forward.
        /// </summary>
        /// <returns></returns>
        public bool Forward()
        {
            if (_wchr1 != null)
            {
                _wchr1.forward();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Drive on a left curve. 
        /// </summary>
        /// <returns></returns>
        public bool ForwardLeft()
        {
            if (_wchr1 != null)
            {
                _wchr1.forwardLeft();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Drive on a right curve.
        /// </summary>
        /// <returns></returns>
        public bool ForwardRight()
        {
            if (_wchr1 != null)
            {
                _wchr1.forwardRight();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Reverse on a left curve.
        /// </summary>
        /// <returns></returns>
        public bool ReverseLeft()
        {
            if (_wchr1 != null)
            {
                _wchr1.reverseLeft();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Reverse on a right curve.
        /// </summary>
        /// <returns></returns>
        public bool ReverseRight()
        {
            if (_wchr1 != null)
            {
                _wchr1.reverseRight();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Drive straight in reverse.
        /// </summary>
        /// <returns></returns>
        public bool Reverse()
        {
            if (_wchr1 != null)
            {
                _wchr1.reverse();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Turn left.
        /// </summary>
        /// <returns></returns>
        public bool Left()
        {
            if (_wchr1 != null)
            {
                _wchr1.left();
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Turn right.
        /// </summary>
        /// <returns></returns>
        public bool Right()
        {
            if (_wchr1 != null)
            {
                _wchr1.right();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Tracked event: Called when the connection to the hardware
        /// is lost.
        /// </summary>
        public event EventHandler<MessageEventArgs> ConnectionClosed;
        /// <summary>
        /// Tracked event: Called when the connection to the hardware
        /// is successfully established.
        /// </summary>
        public event EventHandler ConnectionOpened;
        /// <summary>
        /// Tracked event: Communication error over the serial channel.
        /// </summary>
        public event EventHandler<Exception> CommunicationsError;
        // private fields
        private bool _connected = false;

    }
}
