/*
 * Keeps execution state in a JSON journal on disk, owned by one instance at a time through an
 * exclusively opened lock file. The constructor loads or creates the journal. Read hands out
 * copies, and Update persists a changed copy before swapping it in.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DralaNia.Copier.Core;

public sealed record AcceptedEvent(string Scope, TradeEvent Event, CopierSettings Settings, ExecutionOptions Options, DateTimeOffset ReceivedAt);
public sealed class ExecutionJournal : IDisposable
{
    readonly string _path;
    readonly FileStream _ownership;
    ExecutionData _data;
    readonly object _sync = new();
    public ExecutionJournal(string directory)
    {
        Directory.CreateDirectory(directory);
        // Opening with FileShare.None makes a second journal on this directory fail here until
        // this one is disposed.
        _ownership = new FileStream(Path.Combine(directory, "execution.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        _path = Path.Combine(directory, "execution-v1.json");
        try
        {
            var marker = _path + ".initialized";
            // The marker is written only after a first successful save, so a marker without a
            // journal means lost data rather than a fresh start.
            if (!File.Exists(_path) && File.Exists(marker)) throw new IOException("Execution journal is missing. Restore it before copying.");
            _data = File.Exists(_path) ? JsonSerializer.Deserialize<ExecutionData>(File.ReadAllText(_path)) ?? throw new IOException("Empty execution journal.") : new();
            if (_data.Version != 1) throw new IOException("Unsupported execution journal version.");
            Save(_data);
            File.WriteAllText(marker, "1");
        }
        catch { _ownership.Dispose(); throw; }
    }
    public ExecutionData Read() { lock (_sync) return Clone(_data); }
    public void Update(Action<ExecutionData> change)
    {
        lock (_sync)
        {
            var next = Clone(_data);
            change(next);
            // Equal serialized output means the change did nothing, so no write happens.
            if (JsonSerializer.Serialize(next) == JsonSerializer.Serialize(_data)) return;
            // Saving before assigning leaves the in-memory state unchanged if the write throws.
            Save(next);
            _data = next;
        }
    }
    void Save(ExecutionData data)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(data);
        using (var stream = new FileStream(_path + ".tmp", FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        // The previous journal is kept as a .bak copy.
        if (File.Exists(_path)) File.Replace(_path + ".tmp", _path, _path + ".bak", true);
        else File.Move(_path + ".tmp", _path);
    }
    static ExecutionData Clone(ExecutionData data) => JsonSerializer.Deserialize<ExecutionData>(JsonSerializer.Serialize(data))!;
    public void Dispose() => _ownership.Dispose();
}
