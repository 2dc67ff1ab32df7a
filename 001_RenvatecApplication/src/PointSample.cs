/*
 * Represents one decoded reading of a point and builds it from a Modbus response buffer. Decode
 * slices the point's registers using its RegisterOffset and the configuration's RegisterCount,
 * then passes them to PointValueCodec. A short buffer or a codec error becomes an Invalid sample
 * that carries a message. DisplayValue later formats the engineering value with the same
 * configuration.
 */
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>点位样本：原始数据、工程值、数据质量与错误信息。</summary>
public sealed record PointSample(
    Guid PointId,
    EffectivePointConfiguration Configuration,
    DateTimeOffset Timestamp,
    string RawHex,
    string RawValue,
    EngineeringNumber? Engineering,
    DataQuality Quality,
    string Error = "")
{
    /// <summary>按有效配置格式化工程值；没有工程值时返回 "--"。</summary>
    public string DisplayValue => Engineering is EngineeringNumber number
        ? PointValueCodec.FormatEngineering(RawValue, number, Configuration.Scale, Configuration.EngineeringOffset, Configuration.DecimalPlaces)
        : "--";
}

/// <summary>
/// 把响应数据中与点位对应的寄存器片段解码为 PointSample；
/// 数据不足或解码失败（ArgumentException / OverflowException）时返回异常质量的样本而不抛出。
/// </summary>
public static class PointSampleDecoder
{
    /// <param name="responseData">Modbus 响应的寄存器数据。</param>
    /// <param name="point">已解析的点位定义。</param>
    /// <param name="timestamp">样本时间戳。</param>
    /// <param name="quality">解码成功时使用的数据质量。</param>
    public static PointSample Decode(ReadOnlySpan<byte> responseData, ResolvedPoint point, DateTimeOffset timestamp,
        DataQuality quality = DataQuality.Good)
    {
        var configuration = point.Configuration;
        // Two bytes per register: offset 3 with RegisterCount 2 reads bytes 6 to 9, so the
        // response needs at least 10 bytes.
        var byteStart = checked(point.RegisterOffset * 2);
        var byteLength = configuration.RegisterCount * 2;
        // 寄存器数据不足时直接返回异常样本
        if (byteStart < 0 || byteStart > responseData.Length || responseData.Length - byteStart < byteLength)
        {
            return new PointSample(
                point.Definition.PointId,
                configuration,
                timestamp,
                "--",
                "--",
                null,
                DataQuality.Invalid,
                "寄存器数据不足。");
        }

        // The bounds check above keeps this slice within responseData; testing byteStart against
        // Length first keeps the remaining-length comparison from going negative.
        var fragment = responseData.Slice(byteStart, byteLength);
        try
        {
            var decoded = PointValueCodec.Decode(
                fragment,
                configuration.DataType,
                configuration.ByteOrder,
                configuration.Scale,
                configuration.EngineeringOffset);
            // The caller's quality is used only on success. Both failure paths report Invalid,
            // which PointAlarmEvaluator answers by clearing pending confirmation. Exceptions other
            // than ArgumentException and OverflowException still propagate.
            return new PointSample(
                point.Definition.PointId,
                configuration,
                timestamp,
                decoded.RawHex,
                decoded.RawValue,
                decoded.Engineering,
                quality);
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException)
        {
            // 解码失败时仍保留片段的原始十六进制
            return new PointSample(
                point.Definition.PointId,
                configuration,
                timestamp,
                Convert.ToHexString(fragment),
                "--",
                null,
                DataQuality.Invalid,
                ex.Message);
        }
    }
}
