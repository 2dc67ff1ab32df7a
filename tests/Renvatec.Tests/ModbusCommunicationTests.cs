using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Protocol;
using Renvatec.Stubs;

namespace Renvatec.Tests;

/// <summary>
/// Connect, read, write, scan and serial tools against the device stand-in, with sessions and
/// transports built as DeviceViewModel and MainViewModel build them.
/// </summary>
public class ModbusCommunicationTests
{
    // Reads that must be answered get room for a slow machine; tests that wait out silent units
    // use the short timeout.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan Short = TimeSpan.FromSeconds(1);

    private static ModbusSlave Slave(params byte[] units)
    {
        var slave = new ModbusSlave(units.Length == 0 ? [1] : units);
        slave.HoldingRegisters[10] = 0x1234;
        slave.HoldingRegisters[11] = 0xABCD;
        return slave;
    }

    private static TcpConnectionDefinition Tcp(int port) =>
        new(Guid.NewGuid(), "stub", "127.0.0.1", port, TimeSpan.FromSeconds(2), Timeout, TimeSpan.Zero, true, true);

    internal static SerialConnectionDefinition Serial(string path, int baud = 9600, TimeSpan? timeout = null) =>
        new(Guid.NewGuid(), "stub", path, baud, SerialParity.None, 8, SerialStopBits.One, timeout ?? Short, TimeSpan.Zero,
            TimeSpan.FromSeconds(1), SerialHandshake.None, false, false, 4096, 2048);

    private static async Task<RequestResult> ReadAsync(IModbusSession session, byte unit = 1, ushort address = 10, ushort quantity = 2)
    {
        await session.ConnectAsync(CancellationToken.None);
        return await session.ExecuteAsync(ModbusCodec.CreateRead(unit, ModbusFunction.ReadHoldingRegisters, address, quantity),
            RequestPriority.ManualRead, CancellationToken.None);
    }

    [Theory]
    [InlineData("TCP")]
    [InlineData("UDP")]
    [InlineData("RTU/TCP")]
    [InlineData("ASCII/TCP")]
    [InlineData("ASCII/UDP")]
    public async Task ReadsHoldingRegistersOverEachNetworkMode(string mode)
    {
        var slave = Slave();
        await using var tcpMbap = new TcpDeviceServer(slave, StubFraming.Mbap);
        await using var udpMbap = new UdpDeviceServer(slave, StubFraming.Mbap);
        await using var tcpRtu = new TcpDeviceServer(slave, StubFraming.Rtu);
        await using var tcpAscii = new TcpDeviceServer(slave, StubFraming.Ascii);
        await using var udpAscii = new UdpDeviceServer(slave, StubFraming.Ascii);
        await using IModbusSession session = mode switch
        {
            "TCP" => new ModbusTcpSession(new TcpTransport(Tcp(tcpMbap.Port)), Timeout),
            "UDP" => new ModbusTcpSession(new UdpTransport(Tcp(udpMbap.Port)), Timeout, transportName: "UDP"),
            "RTU/TCP" => new ModbusEncodedSession(new RawTcpTransport(Tcp(tcpRtu.Port)), Timeout, ModbusWireFormat.Rtu, mode),
            "ASCII/TCP" => new ModbusEncodedSession(new RawTcpTransport(Tcp(tcpAscii.Port), true), Timeout, ModbusWireFormat.Ascii, mode),
            _ => new ModbusEncodedSession(new UdpTransport(Tcp(udpAscii.Port)), Timeout, ModbusWireFormat.Ascii, mode),
        };
        var traffic = new List<TrafficFrame>();
        session.TrafficObserved += traffic.Add;

        var result = await ReadAsync(session);

        Assert.True(result.IsSuccess, result.Error?.Message);
        Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, result.Response!.Data);
        Assert.Equal("03", TrafficFrameDecoder.GetFunctionCode(traffic.Single(frame => frame.Direction == TrafficDirection.Receive)));
    }

    [Theory]
    [InlineData(StubFraming.Rtu)]
    [InlineData(StubFraming.Ascii)]
    public async Task ReadsHoldingRegistersOverSerialLine(StubFraming framing)
    {
        using var line = new PtyDevice(Slave(), framing, 9600);
        var definition = Serial(line.SlavePath, timeout: Timeout);
        await using IModbusSession session = framing == StubFraming.Rtu
            ? new ModbusRtuSession(new SerialRtuTransport(definition), definition.EffectiveResponseTimeout)
            : new ModbusEncodedSession(new SerialAsciiTransport(definition), definition.EffectiveResponseTimeout, ModbusWireFormat.Ascii, "ASCII");

        var result = await ReadAsync(session);

        Assert.True(result.IsSuccess, result.Error?.Message);
        Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD }, result.Response!.Data);
    }

    [Fact]
    public async Task WrittenRegistersReadBackEqual()
    {
        var slave = Slave();
        await using var server = new TcpDeviceServer(slave, StubFraming.Mbap);
        await using var session = new ModbusTcpSession(new TcpTransport(Tcp(server.Port)), Timeout);
        await session.ConnectAsync(CancellationToken.None);
        var write = ModbusCodec.CreateWriteMultipleRegisters(1, 20, [7, 8]);

        var acknowledged = await session.ExecuteAsync(write, RequestPriority.ManualWrite, CancellationToken.None);
        var readback = await session.ExecuteAsync(WriteReadbackVerifier.CreateReadRequest(write), RequestPriority.ManualRead, CancellationToken.None);

        Assert.True(acknowledged.IsSuccess);
        Assert.True(WriteReadbackVerifier.Matches(write, readback));
        slave.HoldingRegisters[21] = 9;
        readback = await session.ExecuteAsync(WriteReadbackVerifier.CreateReadRequest(write), RequestPriority.ManualRead, CancellationToken.None);
        Assert.False(WriteReadbackVerifier.Matches(write, readback));
    }

    [Fact]
    public async Task BusScanFindsOnlyTheUnitThatAnswers()
    {
        await using var server = new TcpDeviceServer(Slave(3), StubFraming.Mbap);
        await using var session = new ModbusTcpSession(new TcpTransport(Tcp(server.Port)), Short);
        await session.ConnectAsync(CancellationToken.None);

        var evidence = new List<ScanEvidence>();
        await foreach (var item in new UnitScanner(session).ScanAsync(1, 4, new ScanProbeDefinition(ModbusFunction.ReadHoldingRegisters, 0, 1), TimeSpan.FromMilliseconds(20), CancellationToken.None))
            evidence.Add(item);

        Assert.Equal(new byte[] { 1, 2, 3, 4 }, evidence.Select(item => item.UnitId));
        Assert.Equal(new byte[] { 3 }, evidence.Where(item => item.Responded).Select(item => item.UnitId));
    }

    [Fact]
    public async Task SerialParameterDetectionAnswersOnlyAtTheDeviceBaudRate()
    {
        using var line = new PtyDevice(Slave(2), StubFraming.Rtu, 19200);
        var probe = new ScanProbeDefinition(ModbusFunction.ReadHoldingRegisters, 0, 1);

        var answered = new List<int>();
        foreach (var baud in new[] { 9600, 19200, 38400 })
        {
            var evidence = await new SerialBaudRateProbe(rate => Serial(line.SlavePath, rate), 1, 3, probe,
                TimeSpan.FromMilliseconds(20), 2, ModbusWireFormat.Rtu).ProbeAsync(baud, CancellationToken.None);
            if (evidence.Responded) answered.Add(baud);
        }

        Assert.Equal([19200], answered);
    }

    [Fact]
    public async Task RawSerialExchangeReturnsTheDeviceFrame()
    {
        using var line = new PtyDevice(Slave(), StubFraming.Rtu, 9600);
        await using var transport = new SerialRtuTransport(Serial(line.SlavePath));
        await transport.ConnectAsync(CancellationToken.None);

        var response = await transport.ExchangeRawAsync(Convert.FromHexString("0103000A0001A408"), Timeout, TimeSpan.FromMilliseconds(30), CancellationToken.None);
        var silence = await transport.ReceiveRawAsync(TimeSpan.FromMilliseconds(100), TimeSpan.FromMilliseconds(30), CancellationToken.None);

        Assert.Equal("0103021234", Convert.ToHexString(response[..^2]));
        Assert.True(Crc16.IsValid(response));
        Assert.Empty(silence);
    }

    [Fact]
    public async Task RegisterScanSplitsABlockAtTheIllegalAddressBoundary()
    {
        var slave = new ModbusSlave([1], 0, 99);
        await using var server = new TcpDeviceServer(slave, StubFraming.Mbap);
        await using var session = new ModbusTcpSession(new TcpTransport(Tcp(server.Port)), Timeout);
        await session.ConnectAsync(CancellationToken.None);

        var evidence = new List<RegisterScanEvidence>();
        await foreach (var item in new RegisterAddressScanner(session).ScanAsync(
            new RegisterScanDefinition(1, ModbusFunction.ReadHoldingRegisters, 96, 103, 8, TimeSpan.Zero, 0), CancellationToken.None))
            evidence.Add(item);

        Assert.Equal(Enumerable.Range(96, 8).Select(a => (ushort)a), evidence.Select(item => item.Address));
        Assert.All(evidence, item => Assert.Equal(item.Address < 100 ? RegisterScanStatus.Readable : RegisterScanStatus.IllegalAddress, item.Status));
    }

    [Fact]
    public async Task SilentUnitTimesOutAndDeviceExceptionIsClassified()
    {
        using var line = new PtyDevice(Slave(), StubFraming.Rtu, 9600);
        var definition = Serial(line.SlavePath);
        await using var session = new ModbusRtuSession(new SerialRtuTransport(definition), Short);

        var silent = await ReadAsync(session, unit: 9);
        var refused = await ReadAsync(session, address: 999, quantity: 2);

        Assert.IsType<TimeoutException>(silent.Error);
        Assert.Equal(DataQuality.Timeout, DataQualityClassifier.FromResult(silent));
        Assert.Equal(ModbusExceptionCode.IllegalDataAddress, refused.Response!.Exception);
        Assert.Equal(DataQuality.DeviceException, DataQualityClassifier.FromResult(refused));
    }
}
