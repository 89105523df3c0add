// Uses WinUsbRC as an app would. The host's part (plugging in, unplugging, and what a receiver
// sends) is played through the stand-in receivers of stubs/.
using System;
using System.Threading;
using Stubs;
using WinUsbRC;

var com3 = new StandInDevice(@"USB\RC\3", "COM3");
var com4 = new StandInDevice(@"USB\RC\4", "COM4");
var client = UsbSerialClient.Current;
var lineRead = new SemaphoreSlim(0);
var removed = new SemaphoreSlim(0);
void Print(Result result) => Console.WriteLine($"{result.Status}: {result.Payload}");
void OnLine(string line)
{
    Console.WriteLine("Read: " + line);
    lineRead.Release();
}

// 1. Two receivers are plugged in.
com3.Plug();
com4.Plug();
var devices = await client.GetDeviceList();
foreach (var device in devices)
{
    Console.WriteLine($"{device.Key} ({device.Value.Id})");
}

// 2. Nothing is connected yet.
Print(await client.Write("ping"));

// 3. Connect to COM3 and listen.
Print(await client.ConnectToDevice(devices["Port: COM3"]));
Print(client.RegisterReadCallback(OnLine));
client.RegisterDeviceRemovedCallback(() =>
{
    Console.WriteLine("Removed: the receiver was unplugged");
    removed.Release();
});

// 4. Write a line.
Print(await client.Write("ping"));
Console.WriteLine("Receiver got: " + await com3.ReceiveLineAsync());

// 5. The receiver sends lines; the blank one and the carriage return are dropped.
com3.Send("CH1 1500\r\n\r\nCH2 1200\nCH3 1000\n");
for (int i = 0; i < 3; i++) await lineRead.WaitAsync();

// 6. Disconnect, connect again, and read once more.
Print(client.DisconnectDevice());
Print(await client.ConnectToDevice(devices["Port: COM3"]));
Print(client.RegisterReadCallback(OnLine));
com3.Send("CH1 1600\n");
await lineRead.WaitAsync();

// 7. Unplug the connected receiver.
com3.Unplug();
await removed.WaitAsync();
Print(client.DisconnectDevice());
