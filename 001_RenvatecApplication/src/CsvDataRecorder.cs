/*
 * Records DataRecord rows to a CSV file through a bounded in-memory queue. Callers enqueue with
 * TryRecord from any thread, and one background task drains the queue, turns each record into
 * fields in the column order set by the static constructor, and writes and flushes them in
 * batches. A lock on _gate guards the accepting flag, the counters and channel completion, so
 * Statistics stays consistent with enqueue and write progress. Disposal stops acceptance,
 * completes the channel and waits for the writer to finish the queued rows.
 */
using System.Globalization;
using System.Text;
using System.Threading.Channels;
using Renvatec.Domain;
using Renvatec.Protocol;

namespace Renvatec.Application;

public sealed class CsvDataRecorder : IAsyncDisposable
{
    /// <summary>
    /// Column names after Quality, built once in the static constructor; Header is the eleven base
    /// names followed by these.
    /// </summary>
    private static readonly string[] AdditionalColumns;
    private static readonly string Header;

    private readonly object _gate = new();
    private readonly Channel<DataRecord> _channel;
    private readonly Task _writerTask;
    /// <summary>
    /// Cleared by disposal or a write failure, always under _gate, so a refused record is counted
    /// as rejected rather than dropped.
    /// </summary>
    private bool _accepting = true;
    private Exception? _failure;
    private long _acceptedCount;
    private long _writtenCount;
    private long _droppedCount;
    private long _failedCount;
    private long _rejectedCount;

    /// <summary>
    /// Records to a UTF-8 CSV file, appending to one whose header matches and otherwise starting a
    /// sibling "-v3" file, so rows never land under another version's columns.
    /// </summary>
    public CsvDataRecorder(string path, int capacity = 4096)
        : this(ResolveCompatiblePath(System.IO.Path.GetFullPath(path)), capacity,
            target => new StreamWriter(target, append: true, new UTF8Encoding(true)), writeHeader: null)
    {
    }

    /// <summary>
    /// writeHeader true forces a header line, false suppresses it, and null lets WriteLoopAsync
    /// decide from whether the file is missing or empty.
    /// </summary>
    internal CsvDataRecorder(string path, int capacity, Func<string, TextWriter> writerFactory, bool? writeHeader = true)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        ArgumentNullException.ThrowIfNull(writerFactory);
        Path = System.IO.Path.GetFullPath(path);
        // FullMode.Wait only affects awaited writes; TryRecord uses TryWrite, which returns false
        // at capacity, so a full queue drops records instead of blocking callers.
        _channel = Channel.CreateBounded<DataRecord>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false
        });
        _writerTask = Task.Run(() => WriteLoopAsync(writerFactory, writeHeader));
    }

    public string Path { get; }

    public Exception? Failure { get { lock (_gate) return _failure; } }

    public Task Completion => _writerTask;

    public CsvRecordingStatistics Statistics
    {
        get
        {
            lock (_gate)
            {
                // Accepted records neither written nor failed, e.g. 10 accepted, 7 written, 0
                // failed gives 3 pending.
                var pending = _acceptedCount - _writtenCount - _failedCount;
                return new(_acceptedCount, _writtenCount, _droppedCount, _failedCount, _rejectedCount, pending);
            }
        }
    }

    public bool TryRecord(DataRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            if (!_accepting) { _rejectedCount++; return false; }
            if (!_channel.Writer.TryWrite(record)) { _droppedCount++; return false; }
            _acceptedCount++;
            return true;
        }
    }

    private async Task WriteLoopAsync(Func<string, TextWriter> writerFactory, bool? writeHeader)
    {
        try
        {
            // With null, a matching file chosen by ResolveCompatiblePath already has content, so
            // appending to it adds no second header.
            var addHeader = writeHeader ?? (!File.Exists(Path) || new FileInfo(Path).Length == 0);
            await using var writer = writerFactory(Path);
            if (addHeader)
            {
                await writer.WriteLineAsync(Header).ConfigureAwait(false);
                await writer.FlushAsync().ConfigureAwait(false);
            }
            while (await _channel.Reader.WaitToReadAsync().ConfigureAwait(false))
            {
                var batch = 0;
                // At most 512 rows go out per flush and counter update, even when more are queued.
                while (batch < 512 && _channel.Reader.TryRead(out var record))
                {
                    // Field order must match Header exactly; the literal "3" fills SchemaVersion,
                    // and Scale and Offset prefer the exact text, then the double in round-trip
                    // G17 form, then an empty field.
                    var values = new List<string>
                    {
                        Csv(record.Timestamp.ToString("O", CultureInfo.InvariantCulture)), Csv(record.Device), Csv(record.Window),
                        record.UnitId.ToString(CultureInfo.InvariantCulture), record.FunctionCode.ToString(CultureInfo.InvariantCulture), record.Address.ToString(CultureInfo.InvariantCulture),
                        Csv(record.PointName), Csv(record.RawValue), Csv(record.DisplayValue),
                        Csv(record.Unit), Csv(record.Quality), "3", Csv(record.ParseType), Csv(record.ByteOrder),
                        Csv(!string.IsNullOrEmpty(record.ExactScale) ? record.ExactScale : record.Scale?.ToString("G17", CultureInfo.InvariantCulture) ?? ""),
                        Csv(!string.IsNullOrEmpty(record.ExactOffset) ? record.ExactOffset : record.Offset?.ToString("G17", CultureInfo.InvariantCulture) ?? ""),
                        Csv(record.RawRegisters),
                        Csv(record.BitValue)
                    };
                    // One field per parser column key in ColumnKeys order; a missing key or a null
                    // map gives an empty quoted field.
                    foreach (var key in DataPointMultiParser.ColumnKeys)
                        values.Add(Csv(record.ParsedValues?.GetValueOrDefault(key) ?? ""));
                    values.AddRange(new[] { Csv(record.PointId), Csv(record.ConfigurationVersion), Csv(record.LowAlarm), Csv(record.HighAlarm), Csv(record.LowHysteresis), Csv(record.HighHysteresis), record.ConsecutiveSamples.ToString(CultureInfo.InvariantCulture) });
                    await writer.WriteLineAsync(string.Join(",", values)).ConfigureAwait(false);
                    batch++;
                }
                await writer.FlushAsync().ConfigureAwait(false);
                // Rows count as written only after the flush succeeds.
                lock (_gate) _writtenCount += batch;
            }
        }
        catch (Exception ex)
        {
            // Every accepted but unwritten row, including a partly written batch, becomes failed,
            // so pending drops to zero.
            lock (_gate) { _failure = ex; _accepting = false; _channel.Writer.TryComplete(); _failedCount = _acceptedCount - _writtenCount; }
            // Empties the queue so leftover records are discarded.
            while (_channel.Reader.TryRead(out _)) { }
        }
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes, e.g. a"b becomes "a""b"; numeric fields
    /// are written without this wrapping.
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";
    private static string ResolveCompatiblePath(string requestedPath)
    {
        // A missing or empty file is used as is, and the writer adds the header.
        if (!File.Exists(requestedPath) || new FileInfo(requestedPath).Length == 0) return requestedPath;
        string? firstLine;
        using (var reader = new StreamReader(requestedPath, Encoding.UTF8, true))
            firstLine = reader.ReadLine();
        if (string.Equals(firstLine, Header, StringComparison.Ordinal)) return requestedPath;
        var folder = System.IO.Path.GetDirectoryName(requestedPath)!;
        var stem = System.IO.Path.GetFileNameWithoutExtension(requestedPath);
        var extension = System.IO.Path.GetExtension(requestedPath);
        // For data.csv with another header this tries data-v3.csv, then data-v3-2.csv,
        // data-v3-3.csv and so on until a name is free.
        var candidate = System.IO.Path.Combine(folder, stem + "-v3" + extension);
        var versionIndex = 2;
        while (File.Exists(candidate)) candidate = System.IO.Path.Combine(folder, $"{stem}-v3-{versionIndex++}{extension}");
        return candidate;
    }

    /// <summary>
    /// The write loop catches its own exceptions, so this await finishes without throwing after a
    /// failure; callers check Failure instead.
    /// </summary>
    public async ValueTask DisposeAsync() { lock (_gate) { _accepting = false; _channel.Writer.TryComplete(); } await _writerTask.ConfigureAwait(false); }
    static CsvDataRecorder()
    {
        var additional = new List<string>
        {
            "SchemaVersion", "ParseType", "ByteOrder", "Scale", "Offset",
            "RawRegisters", "BitValue"
        };
        additional.AddRange(DataPointMultiParser.ColumnKeys);
        additional.Add("PointId");
        additional.Add("ConfigurationVersion");
        additional.Add("LowAlarm"); additional.Add("HighAlarm");
        additional.Add("LowHysteresis"); additional.Add("HighHysteresis");
        additional.Add("ConsecutiveSamples");
        AdditionalColumns = additional.ToArray();
        Header = string.Join(",", new[] { "Timestamp", "Device", "Window", "SlaveId", "FunctionCode", "Address", "PointName", "RawValue", "DisplayValue", "Unit", "Quality" }.Concat(AdditionalColumns));
    }
}
