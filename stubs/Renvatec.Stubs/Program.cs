// Stand-ins for the program's outside hosts, all on 127.0.0.1: a Modbus slave device (unit ids 1
// and 2, addresses 0..999) in every framing the program's connection modes use, and the licence,
// purchase and telemetry servers. Run: dotnet run --project stubs/Renvatec.Stubs
using Renvatec.Stubs;

var slave = new ModbusSlave([1, 2]);
await using var tcp = new TcpDeviceServer(slave, StubFraming.Mbap, 1502);
await using var rtuTcp = new TcpDeviceServer(slave, StubFraming.Rtu, 1503);
await using var asciiTcp = new TcpDeviceServer(slave, StubFraming.Ascii, 1504);
await using var udp = new UdpDeviceServer(slave, StubFraming.Mbap, 1502);
await using var asciiUdp = new UdpDeviceServer(slave, StubFraming.Ascii, 1504);
using var rtuLine = new PtyDevice(slave, StubFraming.Rtu, 9600);
using var asciiLine = new PtyDevice(slave, StubFraming.Ascii, 9600);
using var services = new ServiceStubServer(port: 8080);
Console.WriteLine("Modbus TCP and TCP over UDP: 127.0.0.1:1502; RTU over TCP: 1503; ASCII over TCP and UDP: 1504");
Console.WriteLine($"Serial RTU 9600 8N1: {rtuLine.SlavePath}; serial ASCII 9600 8N1: {asciiLine.SlavePath}");
Console.WriteLine($"Licence, purchase and telemetry servers: {services.BaseAddress} (set RENVATEC_LICENSE_SERVER_URL to it)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
Console.WriteLine($"Telemetry events received: {services.Received.Count}");
foreach (var item in services.Received) Console.WriteLine(item.ToJsonString());
