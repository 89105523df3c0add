using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Stubs;
using Windows.ApplicationModel.Core;
using Windows.Devices.Enumeration;
using Windows.UI.Core;
using WinUsbRC;
using Xunit;

namespace WinUsbRC.Tests
{
    /// <summary>
    /// One test a job, through the shared client as an app calls it. The tests of one class run
    /// one at a time, and each leaves no receiver plugged or connected behind.
    /// </summary>
    public sealed class UsbSerialClientTests : IDisposable
    {
        /// <summary>
        /// Bounds every wait on a line or callback, so a missing one fails after five seconds.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly UsbSerialClient client = UsbSerialClient.Current;
        /// <summary>
        /// New objects each test; Plug matches by reference, so Dispose must unplug these two to
        /// keep the plugged list from growing with same-Id entries.
        /// </summary>
        private readonly StandInDevice com3 = new StandInDevice(@"USB\RC\3", "COM3");
        private readonly StandInDevice com4 = new StandInDevice(@"USB\RC\4", "COM4");

        public UsbSerialClientTests()
        {
            com3.Plug();
            com4.Plug();
        }

        public void Dispose()
        {
            // The result is ignored, because a test may end already disconnected, for example
            // after an unplug.
            client.DisconnectDevice();
            // Unplug returns at once for a receiver that is already unplugged, so calling it twice
            // is harmless.
            com3.Unplug();
            com4.Unplug();
        }

        /// <summary>
        /// Looks the receiver up by its list key, for example "Port: COM3", asserts that the
        /// connect succeeded, and returns the info for a later reconnect.
        /// </summary>
        private async Task<DeviceInformation> connect(StandInDevice receiver)
        {
            DeviceInformation info = (await client.GetDeviceList())["Port: " + receiver.PortName];
            Assert.Equal("Connected", (await client.ConnectToDevice(info)).Payload);
            return info;
        }

        [Fact]
        public async Task ListGivesPluggedReceiversByPortAndLeavesOutTheConnectedOne()
        {
            var list = await client.GetDeviceList();
            Assert.Equal(new[] { "Port: COM3", "Port: COM4" }, list.Keys.OrderBy(k => k));
            Assert.Equal(com3.Id, list["Port: COM3"].Id);
            Assert.Equal(com4.Id, list["Port: COM4"].Id);

            await connect(com3);
            // COM3 is still plugged but drops out of the list while it is connected.
            Assert.Equal(new[] { "Port: COM4" }, (await client.GetDeviceList()).Keys);
        }

        [Fact]
        public async Task ConnectRefusesASecondDeviceAndAnUnpluggedOne()
        {
            var list = await client.GetDeviceList();
            await connect(com3);

            Result second = await client.ConnectToDevice(list["Port: COM4"]);
            Assert.Equal(Status.Error, second.Status);
            Assert.Equal("Other device is open.", second.Payload);

            // Of two connects made at once one connects, and the other's device is released.
            client.DisconnectDevice();
            // Both connects start before either is awaited, so their opens, run in the background
            // by FromIdAsync, overlap.
            var first = client.ConnectToDevice(list["Port: COM3"]);
            var overlapping = client.ConnectToDevice(list["Port: COM4"]);
            Assert.Equal(new[] { "Connected", "Other device is open." }, new[] { (await first).Payload, (await overlapping).Payload }.OrderBy(p => p));
            client.DisconnectDevice();
            Assert.Equal(2, (await client.GetDeviceList()).Count);

            com4.Unplug();
            // The list dates from before the unplug, so it still holds COM4's Id; Find then gives
            // null and the open fails.
            Result unplugged = await client.ConnectToDevice(list["Port: COM4"]);
            Assert.Equal(Status.Error, unplugged.Status);
            Assert.Equal("Unknown error, possibly opened by another app : " + com4.Id, unplugged.Payload);
        }

        [Fact]
        public async Task WriteNeedsAConnectionAndSendsOneUtf8Line()
        {
            Result notConnected = await client.Write("ping");
            Assert.Equal(Status.Error, notConnected.Status);
            Assert.Equal("Device is not connected", notConnected.Payload);

            await connect(com3);
            Assert.Equal(Status.Success, (await client.Write("Grüße 1500")).Status);
            // ReceiveLineAsync completes only at a line feed, so this also shows that Write ends
            // the line with one; the ü and ß check the UTF-8 encoding.
            Assert.Equal("Grüße 1500", await com3.ReceiveLineAsync().WaitAsync(Timeout));
        }

        [Fact]
        public async Task ReadDeliversEachLineUntilTheCallbackIsRemoved()
        {
            await connect(com3);
            var lines = new List<string>();
            var twoLines = new TaskCompletionSource<bool>();
            client.RegisterReadCallback(line =>
            {
                lines.Add(line);
                if (lines.Count == 2) twoLines.SetResult(true);
            });

            // As the assert below shows, this gives two lines: the carriage return is dropped and
            // the blank line is skipped.
            com3.Send("CH1 1500\r\n\r\nCH2 1200\n");
            await twoLines.Task.WaitAsync(Timeout);
            Assert.Equal(new[] { "CH1 1500", "CH2 1200" }, lines);

            client.RemoveReadCallback();
            com3.Send("CH3 1000\n");
            // A fixed pause, since no callback can signal a line that must not arrive.
            await Task.Delay(300);
            Assert.Equal(2, lines.Count);
        }

        [Fact]
        public async Task UnpluggingTheConnectedReceiverDisconnectsAndTellsTheApp()
        {
            await connect(com3);
            int removals = 0;
            var removed = new TaskCompletionSource<bool>();
            client.RegisterDeviceRemovedCallback(() =>
            {
                removals++;
                removed.SetResult(true);
            });

            // Fires the watcher's Removed event with COM4's Id; the Write that follows shows the
            // COM3 connection is untouched.
            com4.Unplug();
            Assert.Equal(Status.Success, (await client.Write("still here")).Status);

            com3.Unplug();
            await removed.Task.WaitAsync(Timeout);
            Assert.Equal(1, removals);
            Assert.Equal("Device was not connected", client.DisconnectDevice().Payload);
            // Registers null in place of this callback, whose SetResult would throw if it ran a
            // second time.
            client.RegisterDeviceRemovedCallback(null);
        }

        [Fact]
        public async Task DisconnectOnceThenConnectAgainAndRead()
        {
            await connect(com3);
            Assert.Equal(Status.Success, client.DisconnectDevice().Status);
            Result again = client.DisconnectDevice();
            Assert.Equal(Status.Error, again.Status);
            Assert.Equal("Device was not connected", again.Payload);

            await connect(com3);
            var line = new TaskCompletionSource<string>();
            client.RegisterReadCallback(payload => line.TrySetResult(payload));
            com3.Send("CH1 1500\n");
            Assert.Equal("CH1 1500", await line.Task.WaitAsync(Timeout));

            // The old loop still waits on the busy UI thread while the app reconnects.
            var uiFree = new SemaphoreSlim(0);
            // Blocks the one UI thread until uiFree is released, so whatever the old read loop
            // dispatches for CH2 waits behind it.
            _ = CoreApplication.MainView.CoreWindow.Dispatcher.RunAsync(CoreDispatcherPriority.High, () => uiFree.Wait());
            com3.Send("CH2 1200\n");
            await Task.Delay(300);
            client.DisconnectDevice();
            await connect(com3);
            var later = new TaskCompletionSource<string>();
            // Only CH3 settles the task, because CH2 may arrive late from the blocked UI queue.
            client.RegisterReadCallback(payload => { if (payload == "CH3 1000") later.TrySetResult(payload); });
            uiFree.Release();
            // Gives the queued work time to drain before CH3 is sent.
            await Task.Delay(300);
            com3.Send("CH3 1000\n");
            Assert.Equal("CH3 1000", await later.Task.WaitAsync(Timeout));
        }
    }
}
