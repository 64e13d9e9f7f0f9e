/*
 * Resolves an AllStar node number to its directory entry, holding the parsed directory in memory
 * for 15 minutes behind a one-slot semaphore so concurrent lookups load it once. On expiry it
 * first tries a local cache file that is under 15 minutes old and at most 8 MiB, then falls back
 * to an HTTP download and writes a good download back to that file. ParseDirectory turns the text
 * into entries for both paths.
 */
namespace TelnoNix;

internal sealed class AllStarDirectoryClient
{
    const int MaxBytes = 8 * 1024 * 1024;
    readonly HttpClient _http;
    readonly string _cachePath;
    Dictionary<string, AllStarNodeInfo>? _nodes;
    DateTime _loadedAt;
    readonly SemaphoreSlim _lock = new(1, 1);
    public AllStarDirectoryClient(HttpClient? http = null, string? cachePath = null)
    {
        // Redirects are not followed, so a 3xx reply fails the OK check below.
        _http = http ?? new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
        _cachePath = cachePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TelnoNix", "allstar-directory.txt");
    }
    public async Task<AllStarNodeInfo> LookupAsync(string node, CancellationToken token)
    {
        node = node.Trim();
        if (!AllStarSettings.ValidNode(node)) throw new InvalidOperationException("Enter a valid AllStar node number.");
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(20));
        token = timeout.Token;
        await _lock.WaitAsync(token);
        try
        {
            if (_nodes is null || DateTime.UtcNow - _loadedAt >= TimeSpan.FromMinutes(15))
            {
                string? text = null;
                // When the cache file is used, loadedAt becomes its write time, so memory expiry
                // counts from the write: a file written 10 minutes ago is reloaded 5 minutes
                // later.
                var loadedAt = DateTime.UtcNow;
                if (File.Exists(_cachePath) && new FileInfo(_cachePath).Length <= MaxBytes &&
                    DateTime.UtcNow - File.GetLastWriteTimeUtc(_cachePath) < TimeSpan.FromMinutes(15))
                {
                    // Read failures leave text null, so the download runs instead.
                    try { loadedAt = File.GetLastWriteTimeUtc(_cachePath); text = await File.ReadAllTextAsync(_cachePath, token); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                // A cache file that yields no valid lines counts as missing.
                if (text is null || ParseDirectory(text).Count == 0)
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, "https://allmondb.allstarlink.org/allmondb.php");
                    request.Headers.UserAgent.ParseAdd("TelnoNix/0.6.4-beta");
                    using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token);
                    if (response.StatusCode != System.Net.HttpStatusCode.OK)
                        throw new InvalidOperationException("AllStar node directory is unavailable. Retry later or enter a channel name manually.");
                    using var input = await response.Content.ReadAsStreamAsync(token);
                    using var output = new MemoryStream();
                    byte[] buffer = new byte[16 * 1024]; int read;
                    while ((read = await input.ReadAsync(buffer, token)) > 0)
                    {
                        // Checking before writing keeps the buffer at or under MaxBytes, and a
                        // chunk that would pass 8 MiB fails the whole lookup.
                        if (output.Length + read > MaxBytes) throw new InvalidOperationException("AllStar directory exceeds the size limit.");
                        output.Write(buffer, 0, read);
                    }
                    text = System.Text.Encoding.UTF8.GetString(output.ToArray());
                    loadedAt = DateTime.UtcNow;
                    if (ParseDirectory(text).Count == 0) throw new InvalidOperationException("AllStar returned an invalid node directory.");
                    // A failed cache write is ignored, and the downloaded text still serves this
                    // lookup.
                    try { Directory.CreateDirectory(Path.GetDirectoryName(_cachePath)!); await File.WriteAllTextAsync(_cachePath, text, token); }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                }
                _nodes = ParseDirectory(text); _loadedAt = loadedAt;
            }
            // Matching is exact and ordinal on the trimmed number.
            if (!_nodes.TryGetValue(node, out var result))
                throw new InvalidOperationException($"AllStar node {node} is not in the public description directory. Check the number or enter a channel name manually.");
            return result;
        }
        finally { _lock.Release(); }
    }
    internal static Dictionary<string, AllStarNodeInfo> ParseDirectory(string text)
    {
        var nodes = new Dictionary<string, AllStarNodeInfo>(StringComparer.Ordinal);
        foreach (string line in text.Split('\n'))
        {
            // Splitting into at most four parts keeps any extra pipes inside the last field, and
            // each field is trimmed and stripped of control characters.
            string[] parts = line.Split('|', 4).Select(value => new string(value.Trim().Where(c => !char.IsControl(c)).ToArray())).ToArray();
            if (parts.Length == 4 && AllStarSettings.ValidNode(parts[0]))
                nodes.TryAdd(parts[0], new AllStarNodeInfo(parts[0], Limit(parts[1], 32), Limit(parts[2], 128), Limit(parts[3], 128)));
        }
        return nodes;
    }
    /// <summary>
    /// Fields longer than the limit are cut, so a 40-character second field keeps its first 32.
    /// </summary>
    static string Limit(string value, int length) => value.Length <= length ? value : value[..length];
}
