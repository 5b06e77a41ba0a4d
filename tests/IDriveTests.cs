using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DalraNo.IDrive;
using Reflecta;
using Xunit;

namespace DalraNo.Tests
{
    public class ADWTDriveTests
    {
        /// <summary>
        /// Starts one asynchronous receive and waits at most timeoutMs. It returns the datagram
        /// decoded as UTF-8, or null if nothing arrived in time.
        /// </summary>
        private static string Receive(UdpClient listener, int timeoutMs)
        {
            var task = listener.ReceiveAsync();
            return task.Wait(timeoutMs) ? Encoding.UTF8.GetString(task.Result.Buffer) : null;
        }

        [Fact]
        public async Task SendsEachCommandAndResendsTheLast()
        {
            // Binding to port 0 lets the system pick a free port, which is read back when the
            // settings are filled in.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            using (var drive = new ADWTDrive())
            {
                // The address and port are set before any Initialize call below, so every drive in
                // this test aims at the listener.
                DalraNo.IDrive.Properties.Settings.Default.ADWTAddress = "127.0.0.1";
                DalraNo.IDrive.Properties.Settings.Default.ADWTPort = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
                // With no handler subscribed, Initialize still connects.
                using (var quiet = new ADWTDrive())
                    Assert.True(await quiet.Initialize());
                var error = new TaskCompletionSource<bool>();
                drive.CommunicationsError += (s, e) => error.TrySetResult(true);
                drive.ConnectionClosed += (s, e) => { };
                var opened = new TaskCompletionSource<bool>();
                drive.ConnectionOpened += (s, e) => opened.TrySetResult(true);

                // Before Initialize, a command is refused and nothing reaches the listener within
                // 300 ms. CommunicationsError must still fire before the 5000 ms delay wins the
                // race.
                Assert.False(drive.Forward());
                Assert.False(drive.Connected);
                Assert.Null(Receive(listener, 300));
                Assert.Same(error.Task, await Task.WhenAny(error.Task, Task.Delay(5000)));

                Assert.True(await drive.Initialize());
                Assert.True(await opened.Task);
                // Keys are method-group delegates on this drive, and each value is the exact text
                // expected on the wire.
                var expected = new Dictionary<Func<bool>, string>
                {
                    [drive.Forward] = "FW", [drive.ForwardLeft] = "FL", [drive.ForwardRight] = "FR",
                    [drive.Left] = "LF", [drive.Right] = "RI", [drive.Reverse] = "RV",
                    [drive.ReverseLeft] = "RL", [drive.ReverseRight] = "RR", [drive.Mode] = "MD", [drive.Stop] = "ST",
                };
                foreach (var command in expected)
                {
                    Assert.True(command.Key());
                    string got;
                    // Older datagrams can still be queued, because the drive keeps resending its
                    // last command. So datagrams are skipped until the expected text shows up, or
                    // until a one-second wait gives null and fails the next assert.
                    while ((got = Receive(listener, 1000)) != command.Value && got != null) { }
                    Assert.Equal(command.Value, got);
                }
                // The last command keeps coming every 100 ms.
                Assert.Equal("ST", Receive(listener, 1000));
                // A second ST shows the command is being repeated, not just left over once.
                Assert.Equal("ST", Receive(listener, 1000));
            }
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own socat pair and
    /// temporary directory.
    /// </summary>
    public class WChr1DriveTests : IDisposable
    {
        /// <summary>
        /// A GUID without dashes keeps the directory unique, so parallel or repeated runs don't
        /// share link paths.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "adt-" + Guid.NewGuid().ToString("N"));
        private readonly Process _socat;

        public WChr1DriveTests()
        {
            Directory.CreateDirectory(_dir);
            // socat joins two raw, non-echoing pseudo-terminals and links them as "drive" and
            // "board" inside the temporary directory.
            _socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={_dir}/drive pty,raw,echo=0,link={_dir}/board") { UseShellExecute = false });
            // Polls up to 50 times, 100 ms apart (about five seconds), until socat has created
            // both links.
            for (var i = 0; i < 50 && !(File.Exists($"{_dir}/drive") && File.Exists($"{_dir}/board")); i++)
                Thread.Sleep(100);
            Environment.SetEnvironmentVariable(WindowsComPorts.PortSetting, $"{_dir}/drive");
        }

        public void Dispose()
        {
            // Clearing the variable keeps later tests from finding a port path that is about to
            // vanish.
            Environment.SetEnvironmentVariable(WindowsComPorts.PortSetting, null);
            if (!_socat.HasExited) _socat.Kill();
            Directory.Delete(_dir, true);
        }

        /// <summary>The commands the board got since the last call, without keep-alives.</summary>
        private static List<byte> Commands(AdtBoard board, int waitMs = 300)
        {
            // The sleep gives frames time to arrive. Then the queue is drained, keeping only each
            // frame's first byte and dropping keep-alives.
            Thread.Sleep(waitMs);
            var commands = new List<byte>();
            while (board.Received.TryDequeue(out var frame))
                if (frame[0] != Frame.KeepAlive) commands.Add(frame[0]);
            return commands;
        }

        [Fact]
        public async Task FindsTheBoardAndSendsEachCommand()
        {
            using (var board = new AdtBoard($"{_dir}/board", "wchr1 test 7"))
            using (var drive = new WChr1Drive())
            {
                var opened = false;
                drive.ConnectionOpened += (s, e) => opened = true;
                Assert.True(await drive.Initialize());
                Assert.True(opened && drive.Connected);
                Assert.Equal("wchr1 test 7", await drive.Version);
                // Right after connecting, the board has received exactly one command, Wchr1Offset.
                Assert.Equal(new byte[] { AdtBoard.Wchr1Offset }, Commands(board));

                // The array order matches each command's distance from Wchr1Offset. For example,
                // Forward at index 1 must send Wchr1Offset + 1, and ReverseRight at index 8 sends
                // Wchr1Offset + 8.
                var places = new Func<bool>[] { drive.Stop, drive.Forward, drive.Reverse, drive.Left, drive.Right,
                    drive.ForwardLeft, drive.ForwardRight, drive.ReverseLeft, drive.ReverseRight };
                for (var i = 0; i < places.Length; i++)
                {
                    Assert.True(places[i]());
                    Assert.Equal(new[] { (byte)(AdtBoard.Wchr1Offset + i) }, Commands(board, 150));
                }

                Assert.True(drive.Mode());
                // Mode sends two commands, Wchr1Offset and then Wchr1Offset + 9.
                Assert.Equal(new byte[] { AdtBoard.Wchr1Offset, AdtBoard.Wchr1Offset + 9 }, Commands(board, 150));
                // Within the next 400 ms, one more Wchr1Offset follows.
                Assert.Equal(new byte[] { AdtBoard.Wchr1Offset }, Commands(board, 400));
            }
        }

        [Fact]
        public async Task WithoutABoardNothingConnects()
        {
            using (var drive = new WChr1Drive())
            {
                // socat is running, but nothing listens on the board end, so Initialize fails and
                // Version stays null.
                Assert.False(await drive.Initialize());
                Assert.False(drive.Connected);
                Assert.False(drive.Forward());
                Assert.False(drive.Mode());
                Assert.Null(await drive.Version);
            }
        }
    }

    public class NullDriveTests
    {
        [Fact]
        public async Task InitializeRaisesConnectionOpened()
        {
            var drive = new NullDrive();
            var opened = false;
            drive.ConnectionOpened += (s, e) => opened = true;
            Assert.True(await drive.Initialize());
            Assert.True(opened);
        }
    }
}
