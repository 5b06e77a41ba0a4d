using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Microsoft.Shell
{
    /// <summary>
    /// Keeps one copy of the program per user: a named mutex marks the running copy, and a later
    /// launch hands its command line to it over an IPC channel.
    /// </summary>
    public static class SingleInstance<TApplication> where TApplication : Application, ISingleInstanceApp
    {
        private const string ChannelNameSuffix = ":SingleInstanceIPCChannel";
        private const string RemoteServiceName = "SingleInstanceApplicationService";
        private static Mutex _mutex;
        private static IpcServerChannel _channel;

        private static string MutexName(string id) => id + Environment.UserName;

        /// <summary>
        /// Whether another copy still holds the mutex.
        /// </summary>
        public static bool Running(string id)
        {
            if (_mutex != null)
                return false;
            try
            {
                using (Mutex.OpenExisting(MutexName(id)))
                    return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                // It exists, held by a copy this user may not open.
                return true;
            }
        }

        /// <summary>
        /// True for the first copy, which then listens for later launches; a later copy hands its
        /// arguments to the first and gets false.
        /// </summary>
        public static bool InitializeAsFirstInstance(string id)
        {
            var name = MutexName(id);
            var channelName = name + ChannelNameSuffix;
            _mutex = new Mutex(true, name, out var first);
            if (first)
            {
                CreateRemoteService(channelName);
                return true;
            }
            _mutex.Close();
            _mutex = null;
            SignalFirstInstance(channelName, NativeMethods.CommandLineToArgvW(Environment.CommandLine));
            return false;
        }

        public static void Cleanup()
        {
            if (_channel != null)
            {
                ChannelServices.UnregisterChannel(_channel);
                _channel = null;
            }
            if (_mutex != null)
            {
                _mutex.ReleaseMutex();
                _mutex.Close();
                _mutex = null;
            }
        }

        private static void CreateRemoteService(string channelName)
        {
            var provider = new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full };
            var properties = new Hashtable { ["name"] = channelName, ["portName"] = channelName, ["exclusiveAddressUse"] = "false" };
            _channel = new IpcServerChannel(properties, provider);
            ChannelServices.RegisterChannel(_channel, true);
            RemotingServices.Marshal(new RemoteService(), RemoteServiceName);
        }

        private static void SignalFirstInstance(string channelName, IList<string> args)
        {
            var client = new IpcClientChannel();
            ChannelServices.RegisterChannel(client, true);
            try
            {
                var service = (RemoteService)RemotingServices.Connect(typeof(RemoteService), $"ipc://{channelName}/{RemoteServiceName}");
                service?.InvokeFirstInstance(args.ToList());
            }
            catch (RemotingException)
            {
                // The first copy is exiting; nothing to hand over.
            }
            finally
            {
                ChannelServices.UnregisterChannel(client);
            }
        }

        internal sealed class RemoteService : MarshalByRefObject
        {
            public void InvokeFirstInstance(List<string> args)
            {
                Application.Current?.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                    ((TApplication)Application.Current).SignalExternalCommandLineArgs(args)));
            }

            /// <summary>
            /// Lives as long as the channel.
            /// </summary>
            public override object InitializeLifetimeService() => null;
        }
    }
}
