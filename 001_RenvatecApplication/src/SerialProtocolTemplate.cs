/*
 * Init-only settings for one serial exchange: the request to send, the expected response with a
 * mask, the match mode and a Modbus CRC flag.
 */
namespace Renvatec.Application;

public sealed class SerialProtocolTemplate
{
    public int Version { get; init; } = 1;
    public string Name { get; init; } = "串口协议模板";
    public SerialPayloadFormat Format { get; init; }
    public string Request { get; init; } = "";
    public string ExpectedResponse { get; init; } = "";
    public string Mask { get; init; } = "";
    /// <summary>
    /// Defaults are 1000 ms for the whole response and 50 ms between bytes.
    /// </summary>
    public int ResponseTimeoutMilliseconds { get; init; } = 1000;
    public int InterByteTimeoutMilliseconds { get; init; } = 50;
    public SerialMatchMode MatchMode { get; init; }
    public bool AppendModbusCrc { get; init; }
}
