namespace Renvatec.Application;

public sealed record AlarmTransition(string Key, AlarmTransitionKind Kind, AlarmLevel Previous, AlarmLevel Current, DateTimeOffset Timestamp);

/// <summary>
/// Remembers the alarm level of each key and turns level changes into transitions: leaving an
/// alarm level gives Recovered, entering one gives Activated, so Low to High gives both, in that
/// order.
/// </summary>
public sealed class AlarmStateTracker
{
    private readonly Dictionary<string, AlarmLevel> _levels = new(StringComparer.Ordinal);

    public IReadOnlyList<AlarmTransition> Evaluate(string key, AlarmLevel level, DateTimeOffset timestamp)
    {
        var previous = _levels.GetValueOrDefault(key);
        if (previous == level) return [];
        if (level == AlarmLevel.Normal) _levels.Remove(key);
        else _levels[key] = level;
        var transitions = new List<AlarmTransition>(2);
        if (previous != AlarmLevel.Normal) transitions.Add(new(key, AlarmTransitionKind.Recovered, previous, level, timestamp));
        if (level != AlarmLevel.Normal) transitions.Add(new(key, AlarmTransitionKind.Activated, previous, level, timestamp));
        return transitions;
    }

    /// <summary>
    /// Forgets every level without reporting transitions.
    /// </summary>
    public void Clear() => _levels.Clear();
}
