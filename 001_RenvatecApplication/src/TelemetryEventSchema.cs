/*
 * Checks telemetry events against fixed allow-lists before they are accepted. Properties maps each
 * known event name to the property keys it may carry, and Values maps keys to the strings they may
 * hold. TrySanitize looks up the event and passes every key/value pair to TryValue. TryValue picks
 * a check by key: an integer range via TryInteger, a per-event count map for featureSummary via
 * AddCount, or a string allow-list. A single rejected property fails the whole event and leaves an
 * empty result, never a partial one. Both tables are built once from space-separated word lists by
 * Keys.
 */
using System.Collections;
using System.Text.Json;

namespace Renvatec.Application;

public static class TelemetryEventSchema
{
    /// <summary>
    /// Event name to allowed property keys, compared ordinally so case must match exactly. Its
    /// Count also caps how many entries a featureSummary map may hold in AddCount.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Properties = new(StringComparer.Ordinal)
    {
        ["session.started"] = Keys("startupDurationMs"),
        ["session.ended"] = Keys("durationSeconds exitReason featureSummary"),
        ["session.abandoned"] = Keys("durationSeconds exitReason"),
        ["application.startup_failed"] = Keys("exceptionType stackFingerprint phase"),
        ["application.unhandled_exception"] = Keys("exceptionType stackFingerprint phase"),
        ["connection.completed"] = Keys("transport result durationBucket errorCategory"),
        ["read_once.completed"] = Keys("transport functionCode result durationBucket errorCategory"),
        ["write.completed"] = Keys("transport functionCode result durationBucket errorCategory"),
        ["scan.completed"] = Keys("scanType transport result durationBucket foundCountBucket errorCategory"),
        ["polling.session"] = Keys("transport durationBucket requestCountBucket successRateBucket"),
        ["recording.session"] = Keys("durationBucket rowCountBucket result"),
        ["export.completed"] = Keys("exportType result taskCountBucket pointCountBucket"),
        ["trend.opened"] = Keys("seriesCountBucket"),
        ["alarm.summary"] = Keys("activatedCountBucket acknowledgedCountBucket"),
        ["project.opened"] = Keys("result deviceCountBucket taskCountBucket"),
        ["project.saved"] = Keys("result deviceCountBucket taskCountBucket"),
        ["activation.completed"] = Keys("operation result durationBucket errorCategory plan"),
        ["license.opened"] = Keys("source plan"),
        ["purchase.catalog_loaded"] = Keys("source outcome errorCategory durationMs count"),
        ["purchase.opened"] = Keys("source plan"),
        ["purchase.order_created"] = Keys("plan outcome errorCategory durationMs"),
        ["purchase.order_restored"] = Keys("source plan outcome errorCategory durationMs"),
        ["purchase.activation_completed"] = Keys("source plan outcome errorCategory durationMs"),
        ["purchase.order_cancelled"] = Keys("plan outcome errorCategory durationMs stage"),
        ["purchase.payment_page_loaded"] = Keys("plan outcome errorCategory durationMs"),
        ["purchase.payment_confirmed"] = Keys("plan"),
        ["purchase.closed"] = Keys("plan stage durationMs")
    };
    /// <summary>
    /// Property key to allowed string values. Keys ending in CountBucket have no row of their own
    /// and share the "countBucket" row through TryValue's switch. A string key with no row here and
    /// no special case in TryValue is rejected.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> Values = new(StringComparer.Ordinal)
    {
        ["transport"] = Keys("tcp rtu ascii udp rtu_over_tcp ascii_over_tcp ascii_over_udp unknown"),
        ["result"] = Keys("success failure cancelled"),
        ["outcome"] = Keys("success failure cancelled"),
        ["durationBucket"] = Keys("under_100ms 100_499ms 500_1999ms 2_9s 10_59s 1_4m 5m_plus"),
        ["countBucket"] = Keys("0 1_2 3_5 6_10 11_50 51_100 101_1000 1000_plus"),
        ["successRateBucket"] = Keys("100 95_99 80_94 50_79 1_49 0"),
        ["functionCode"] = Keys("1 2 3 4 5 6 15 16"),
        ["scanType"] = Keys("serial_parameters unit"),
        ["exportType"] = Keys("alarms scan_results serial_history traffic trend station-point-table"),
        ["operation"] = Keys("activate refresh deactivate trial"),
        ["plan"] = Keys("none trial monthly annual perpetual"),
        ["phase"] = Keys("startup runtime"),
        ["exitReason"] = Keys("normal window_closed startup_failure unhandled_exception unexpected unknown"),
        ["stage"] = Keys("initializing ready awaiting_payment paid activating activated closed refunding failed"),
        ["errorCategory"] = Keys("none cancelled timeout network http_client http_server invalid_data quote_changed license_denied permission_denied io component_unavailable navigation_blocked browser_process invalid_configuration protocol_exception unknown")
    };

    /// <summary>
    /// Null gives false rather than throwing, so AddCount can pass untrusted names straight in.
    /// </summary>
    public static bool IsKnownEvent(string? eventName) =>
        eventName is not null && Properties.ContainsKey(eventName);

    /// <summary>
    /// The out dictionary is assigned on every path. It holds only validated entries on success and
    /// is empty on failure. A known event with null properties succeeds with an empty result.
    /// </summary>
    public static bool TrySanitize(string eventName, IReadOnlyDictionary<string, object?>? properties,
        out IReadOnlyDictionary<string, object?> sanitized)
    {
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        // Assigned before the try block so the out parameter is set even when an exception path
        // returns.
        sanitized = values;
        try
        {
            if (!Properties.TryGetValue(eventName, out var allowed)) return false;
            if (properties is null) return true;
            // At most 16 properties; the in-loop count check guards the same limit while adding.
            if (properties.Count > 16) return false;
            foreach (var (key, value) in properties)
            {
                // Example: "session.started" with {startupDurationMs: 1200} passes. Adding
                // "exitReason" fails because that key is not in the event's set, and the entries
                // already gathered are cleared.
                if (values.Count >= 16 || !allowed.Contains(key) || !TryValue(eventName, key, value, out var safe))
                {
                    values.Clear();
                    return false;
                }
                values.Add(key, safe);
            }
            return true;
        }
        catch (Exception)
        {
            // Any exception from enumerating the input or checking a value becomes a plain false
            // with an empty result.
            values.Clear();
            return false;
        }
    }

    /// <summary>
    /// On success, safe holds a plain value with JsonElement inputs converted: a
    /// Dictionary&lt;string, long&gt; for featureSummary, a long for numeric keys, or the string
    /// itself otherwise.
    /// </summary>
    private static bool TryValue(string eventName, string key, object? value, out object? safe)
    {
        safe = null;
        // featureSummary accepts a JSON object or a non-generic IDictionary whose keys are all
        // strings. Each entry must pass AddCount, and an empty object yields an accepted empty
        // map.
        if (key == "featureSummary")
        {
            var counts = new Dictionary<string, long>(StringComparer.Ordinal);
            if (value is JsonElement { ValueKind: JsonValueKind.Object } element)
            {
                foreach (var property in element.EnumerateObject())
                    if (!AddCount(property.Name, property.Value, counts)) return false;
            }
            else if (value is IDictionary values)
            {
                foreach (DictionaryEntry entry in values)
                    if (entry.Key is not string name || !AddCount(name, entry.Value, counts)) return false;
            }
            else return false;
            safe = counts; return true;
        }
        if (key is "durationMs" or "startupDurationMs" or "durationSeconds" or "count")
        {
            // Upper bounds: count ≤ 100, durationSeconds ≤ 2,678,400 (31 × 86,400 s), and both
            // millisecond keys ≤ 86,400,000 (24 h).
            var maximum = key == "count" ? 100L : key == "durationSeconds" ? 2_678_400L : 86_400_000L;
            if (!TryInteger(value, maximum, out var number)) return false;
            safe = number; return true;
        }
        // A string arrives either as a JsonElement of kind String or as a CLR string. Any other
        // type yields null and is rejected, as is text over 80 characters.
        var text = value is JsonElement { ValueKind: JsonValueKind.String } textElement ? textElement.GetString() : value as string;
        if (text is null || text.Length > 80) return false;
        // Arm order matters: the empty-errorCategory arm must come before the default. An empty
        // errorCategory is allowed except on purchase.* events, and a non-empty one falls through
        // to Values. The regex alone does not match the bare name "Exception", hence the explicit
        // equality test; "TimeoutException" passes. stackFingerprint must be exactly 16 hex digits
        // of either case.
        var ok = key switch
        {
            "exceptionType" => text == "Exception" || System.Text.RegularExpressions.Regex.IsMatch(text,
                "^[A-Za-z][A-Za-z0-9]*Exception$", System.Text.RegularExpressions.RegexOptions.CultureInvariant),
            "stackFingerprint" => text.Length == 16 && text.All(Uri.IsHexDigit),
            "source" => AllowedSources(eventName).Contains(text),
            "errorCategory" when text.Length == 0 => !eventName.StartsWith("purchase.", StringComparison.Ordinal),
            _ when key.EndsWith("CountBucket", StringComparison.Ordinal) => Values["countBucket"].Contains(text),
            _ => Values.TryGetValue(key, out var allowed) && allowed.Contains(text)
        };
        // safe stays null on rejection.
        if (ok) safe = text;
        return ok;
    }

    /// <summary>
    /// Allowed source values per event. Any other event gets an empty set, so every source value
    /// for it is rejected.
    /// </summary>
    private static HashSet<string> AllowedSources(string eventName) => eventName switch
    {
        "license.opened" => Keys("about activation unknown"),
        "purchase.catalog_loaded" => Keys("license_center checkout"),
        "purchase.opened" => Keys("plan_card recovery startup_recovery"),
        "purchase.order_restored" => Keys("initial manual"),
        "purchase.activation_completed" => Keys("automatic retry"),
        _ => []
    };

    private static bool AddCount(string name, object? value, Dictionary<string, long> counts)
    {
        // Only non-session, non-application event names are accepted, each with a count from 0 to
        // 1,000,000,000.
        if (counts.Count >= Properties.Count || !IsKnownEvent(name) ||
            name.StartsWith("session.", StringComparison.Ordinal) ||
            name.StartsWith("application.", StringComparison.Ordinal) ||
            !TryInteger(value, 1_000_000_000, out var number)) return false;
        // TryAdd returns false on a repeated name, which can occur in a JSON object, and that
        // fails the whole summary.
        return counts.TryAdd(name, number);
    }

    /// <summary>
    /// Accepts non-negative integral CLR values and JSON numbers readable as Int64. Negative,
    /// ulong, floating-point and other types map to -1 and fail. Example: int 250 with maximum 100
    /// gives false.
    /// </summary>
    private static bool TryInteger(object? value, long maximum, out long number)
    {
        number = value switch
        {
            byte v => v,
            sbyte v when v >= 0 => v,
            short v when v >= 0 => v,
            ushort v => v,
            int v when v >= 0 => v,
            uint v => v,
            long v when v >= 0 => v,
            JsonElement { ValueKind: JsonValueKind.Number } element when element.TryGetInt64(out var v) => v,
            _ => -1
        };
        return number >= 0 && number <= maximum;
    }

    /// <summary>
    /// Splits on single spaces, dropping empty pieces, into an ordinal set.
    /// </summary>
    private static HashSet<string> Keys(string text) =>
        text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
}
