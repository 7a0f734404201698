/*
 * Appends each audit entry as one JSON line to a per-day file in a fixed directory. A one-slot
 * semaphore lets only one append run at a time, so concurrent callers never interleave their
 * lines.
 */
using System.Text.Json;

namespace DralaNia.Copier.Core;

public sealed class AuditLogger
{
    private readonly string _directory;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AuditLogger(string directory)
    {
        _directory = directory;
        Directory.CreateDirectory(directory);
    }

    public async Task WriteAsync(string category, object data, CancellationToken cancellationToken = default)
    {
        var line = JsonSerializer.Serialize(new { CreatedAt = DateTimeOffset.UtcNow, Category = category, Data = data });
        // The file name comes from the UTC date at write time, so entries after UTC midnight go
        // into the next day's file.
        var path = Path.Combine(_directory, $"audit-{DateTime.UtcNow:yyyy-MM-dd}.jsonl");
        await _gate.WaitAsync(cancellationToken);
        try
        {
            await File.AppendAllTextAsync(path, line + Environment.NewLine, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }
}
