/*
 * Keeps position links in memory, keyed by source position id, and stores the whole set as
 * indented JSON. The constructor loads the file once. SaveAsync updates one entry and rewrites the
 * file, and a semaphore lets only one rewrite run at a time.
 */
using System.Collections.Concurrent;
using System.Text.Json;

namespace DralaNia.Copier.Core;

public sealed class PositionLinkStore
{
    private readonly string _path;
    private readonly ConcurrentDictionary<long, PositionLink> _links = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    public PositionLinkStore(string path)
    {
        _path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path))
        {
            try
            {
                // A null result counts as empty, and a later entry with the same id replaces an
                // earlier one.
                var items = JsonSerializer.Deserialize<List<PositionLink>>(File.ReadAllText(path)) ?? [];
                foreach (var item in items)
                {
                    _links[item.SourcePositionId] = item;
                }
            }
            catch
            {
                // A corrupted link cache is recovered conservatively: do not infer an ownership link.
            }
        }
    }

    public PositionLink? Get(long sourcePositionId) => _links.GetValueOrDefault(sourcePositionId);

    public IReadOnlyList<PositionLink> GetAll() => _links.Values.ToArray();

    public async Task SaveAsync(PositionLink link, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken);
        try
        {
            // The in-memory entry is updated before the write, so Get returns the new link even if
            // the write then fails.
            _links[link.SourcePositionId] = link;
            var json = JsonSerializer.Serialize(_links.Values, new JsonSerializerOptions { WriteIndented = true });
            // Writing a temp file and moving it over the target means a failed write leaves the
            // previous file whole.
            var temp = _path + ".tmp";
            await File.WriteAllTextAsync(temp, json, cancellationToken);
            File.Move(temp, _path, overwrite: true);
        }
        finally
        {
            _gate.Release();
        }
    }
}
