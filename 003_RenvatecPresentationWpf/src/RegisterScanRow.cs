/*
 * Turns one register scan result into a display row of preformatted strings, and keeps the raw
 * function, address and status beside them for logic. From builds a function label, a traditional
 * address and three renderings of the value. StatusText maps the status to a Chinese label.
 */
using System.Globalization;
using Renvatec.Application;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed record RegisterScanRow(
    ModbusFunction FunctionCode,
    string Function,
    ushort ProtocolAddress,
    string TraditionalAddress,
    RegisterScanStatus StatusCode,
    string Status,
    string HexValue,
    string UnsignedValue,
    string SignedValue,
    string Exception,
    string Detail,
    string ResponseTimeMilliseconds,
    string Timestamp)
{
    public bool IsReadable => StatusCode == RegisterScanStatus.Readable;

    public static RegisterScanRow From(ModbusFunction function, RegisterScanEvidence evidence)
    {
        var functionText = function == ModbusFunction.ReadHoldingRegisters ? "FC03" : "FC04";
        // Any function other than ReadHoldingRegisters is labelled FC04 and offset from 30001. For
        // example, address 5 under FC03 becomes 40006.
        var traditionalAddress = (function == ModbusFunction.ReadHoldingRegisters ? 40001 : 30001) + evidence.Address;
        // A missing value leaves all three value columns empty. 0xFFFF shows as 65535 unsigned and
        // -1 signed.
        var value = evidence.Value;
        return new RegisterScanRow(
            function,
            functionText,
            evidence.Address,
            traditionalAddress.ToString(CultureInfo.InvariantCulture),
            evidence.Status,
            StatusText(evidence.Status),
            value.HasValue ? $"0x{value.Value:X4}" : "",
            value?.ToString(CultureInfo.InvariantCulture) ?? "",
            value.HasValue ? ((short)value.Value).ToString(CultureInfo.InvariantCulture) : "",
            evidence.Exception?.ToString() ?? "",
            evidence.Detail,
            evidence.ResponseTime.TotalMilliseconds.ToString("F0", CultureInfo.InvariantCulture),
            evidence.Timestamp.ToString("O", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Any status not listed falls back to the communication error label.
    /// </summary>
    private static string StatusText(RegisterScanStatus status) => status switch
    {
        RegisterScanStatus.Readable => "可读取",
        RegisterScanStatus.IllegalAddress => "非法地址",
        RegisterScanStatus.Unsupported => "不支持",
        RegisterScanStatus.Timeout => "超时",
        _ => "通信错误"
    };
}
