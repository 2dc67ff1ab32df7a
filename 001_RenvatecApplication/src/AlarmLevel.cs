/*
 * Enumerates alarm levels and the kinds of alarm state transitions.
 */
using Renvatec.Domain;

namespace Renvatec.Application;

public enum AlarmLevel
{
    Normal,
    Low,
    High
}

public enum AlarmTransitionKind
{
    Activated,
    Recovered,
    QualityChanged
}
