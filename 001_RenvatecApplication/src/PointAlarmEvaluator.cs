/*
 * Turns a stream of point samples into a debounced low, high or normal alarm state. Evaluate
 * derives a target level from each Good sample using that sample's own configuration, with
 * hysteresis keeping an active alarm latched. It adopts the target only after it repeats for the
 * configured number of consecutive samples. _pending and _pendingCount carry that confirmation
 * progress between calls, and ResetPending and Reset clear it.
 */
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

/// <summary>
/// 上下限报警评估器：保持当前报警状态与待定目标的连续样本计数。
/// <para>
/// 处于报警状态时按回差判断是否保持；状态变化需要连续达到配置的样本数才生效；
/// 无效样本或回到当前状态时重置待定计数。
/// </para>
/// <para>
/// 非线程安全，由调用方串行访问。
/// </para>
/// </summary>
public sealed class PointAlarmEvaluator
{
    // 待定目标状态与计数器
    private AlarmLevel _pending;
    private int _pendingCount;

    /// <summary>当前报警状态（下限/上限/正常）。</summary>
    public AlarmLevel Current { get; private set; }

    /// <summary>
    /// 以样本自身的有效配置评估一笔样本：
    /// 无效样本只重置待定计数；目标状态需连续出现配置的样本数才切换；回到当前状态时重置待定计数。
    /// </summary>
    public AlarmLevel Evaluate(PointSample sample)
    {
        // Any sample quality other than Good, or a missing value, leaves the alarm state unchanged
        // and discards confirmation progress.
        if (sample.Quality != DataQuality.Good || sample.Engineering is not EngineeringNumber number)
        {
            ResetPending();
            return Current;
        }

        var configuration = sample.Configuration;
        // 计算此样本对应的目标状态
        var next = AlarmLevel.Normal;
        // An active alarm holds while the value stays past the limit shifted by hysteresis: with
        // HighAlarm 100 and HighHysteresis 5, High holds at 95.1, but 95 falls through to the
        // fresh checks below.
        if (Current == AlarmLevel.High && configuration.HighAlarm is decimal highLimit &&
            number.CompareTo(highLimit - configuration.HighHysteresis) > 0)
        {
            next = AlarmLevel.High;
        }
        else if (Current == AlarmLevel.Low && configuration.LowAlarm is decimal lowLimit &&
                 number.CompareTo(lowLimit + configuration.LowHysteresis) < 0)
        {
            next = AlarmLevel.Low;
        }
        else if (configuration.LowAlarm is decimal newLow && number.CompareTo(newLow) < 0)
        {
            next = AlarmLevel.Low;
        }
        else if (configuration.HighAlarm is decimal newHigh && number.CompareTo(newHigh) > 0)
        {
            next = AlarmLevel.High;
        }

        if (next == Current)
        {
            ResetPending();
            return Current;
        }

        // 相同目标连续累计，目标改变时重新计数
        if (_pending != next)
        {
            _pending = next;
            _pendingCount = 0;
        }

        _pendingCount++;
        if (_pendingCount >= configuration.ConsecutiveSamples)
        {
            Current = next;
            ResetPending();
        }

        return Current;
    }

    // 把待定目标重置为当前状态并清零计数器
    public void ResetPending()
    {
        _pending = Current;
        _pendingCount = 0;
    }

    // 重置为正常状态
    public void Reset()
    {
        Current = AlarmLevel.Normal;
        ResetPending();
    }
}
