/*
 * Keeps a pending report of free use on this device in a JSON file and posts it to a server,
 * deleting the file only after the server accepts it. Record merges each startup into the file
 * under a named mutex, and RecordStartupAsync records and then flushes. FlushAsync sends one
 * report at a time per instance. A Generation value written with each save lets a flush tell
 * whether the file changed while its request was in flight. Failures are logged, and the file
 * stays for a later flush.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Melronex.Browser;

/// <summary>無料利用の端末確認報告</summary>
public sealed record FreeUsageReport(
    string HardwareUuid,
    string AppVersion,
    DateTimeOffset FirstStartedAt,
    DateTimeOffset LastStartedAt);

/// <summary>失敗しても起動を止めない無料利用の本サーバー確認</summary>
public sealed class FreeUsage : IDisposable
{
    public static FreeUsage Current { get; } = new(
        Path.Combine(DeviceIdentity.Folder, "free-usage.json"),
        DeviceIdentity.ReadHardwareUuid,
        () => LicenseRuntime.AppVersion,
        "https://www.vendor.example/gemini-hooks/hooks/browser/free-usage");

    private readonly string file;
    private readonly string endpoint;
    private readonly Func<string> hardware;
    private readonly Func<string> version;
    private readonly HttpClient http;
    private readonly SemaphoreSlim sending = new(1, 1);

    public FreeUsage(string file, Func<string> hardware, Func<string> version,
        string endpoint, HttpMessageHandler? handler = null)
    {
        this.file = file;
        this.hardware = hardware;
        this.version = version;
        this.endpoint = endpoint;
        // When no handler is given, redirects are turned off.
        http = new(handler ?? new HttpClientHandler { AllowAutoRedirect = false })
        { Timeout = TimeSpan.FromSeconds(10) };
    }

    private T Locked<T>(Func<T> work)
    {
        // The mutex name comes from a SHA-256 of the full path, so callers on the same file share
        // one lock while different files do not, and the hex form keeps path characters out of the
        // name.
        var hash = SHA256.HashData(
            Encoding.UTF8.GetBytes(Path.GetFullPath(file)));
        using var mutex = new Mutex(false,
            "Local\\MelronexFreeUsage-" + Convert.ToHexString(hash));
        var owned = false;
        try
        {
            try
            {
                // Waits up to five seconds and throws IOException on timeout; an abandoned mutex
                // still gives ownership, so a holder that died does not block later calls.
                owned = mutex.WaitOne(TimeSpan.FromSeconds(5));
            }
            catch (AbandonedMutexException)
            {
                owned = true;
            }
            if (!owned) throw new IOException("端末確認情報を保存できません。");
            return work();
        }
        finally
        {
            // Only an owned mutex is released, since releasing one that is not owned throws.
            if (owned) mutex.ReleaseMutex();
        }
    }

    private Pending? Read()
    {
        // Returns null when no file exists; invalid JSON makes Deserialize throw to the caller.
        return File.Exists(file)
            ? JsonSerializer.Deserialize<Pending>(File.ReadAllBytes(file))
            : null;
    }

    public void Record(DateTimeOffset now)
    {
        Locked(() =>
        {
            var uuid = hardware();
            var current = Read();
            var report = new FreeUsageReport(uuid, version(), now, now);
            // Only a report for the same hardware UUID is merged; a different UUID replaces it.
            // Stored 10–50 with now 30 keeps 10–50 and the stored version; now 60 gives 10–60 with
            // the current version.
            if (current?.Report.HardwareUuid == uuid)
            {
                var previous = current.Report;
                report = report with
                {
                    FirstStartedAt = previous.FirstStartedAt < now
                        ? previous.FirstStartedAt : now,
                    LastStartedAt = previous.LastStartedAt > now
                        ? previous.LastStartedAt : now,
                    AppVersion = previous.LastStartedAt > now
                        ? previous.AppVersion : report.AppVersion
                };
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Writes a uniquely named temporary file, flushes it to disk and moves it over the
            // target, so readers see either the old or the new file whole; the finally removes the
            // temporary file if the move did not happen.
            var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporary, FileMode.CreateNew,
                           FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream,
                        new Pending(Guid.NewGuid().ToString("N"), report));
                    stream.Flush(true);
                }
                File.Move(temporary, file, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
            return true;
        });
    }

    public async Task RecordStartupAsync()
    {
        try
        {
            // ファイル処理は別スレッドで行う
            await Task.Run(() => Record(DateTimeOffset.UtcNow));
            await FlushAsync();
        }
        catch (Exception exception)
        {
            // 失敗しても起動を止めない
            SupportLog.Current.Write("FreeUsagePending", "Warning", exception: exception);
        }
    }

    public async Task FlushAsync()
    {
        // A zero wait means a second concurrent flush returns at once instead of queueing behind
        // the first.
        if (!await sending.WaitAsync(0)) return;
        try
        {
            Pending? pending;
            try
            {
                // Only the read holds the mutex; the request runs without it, so Record may
                // replace the file meanwhile.
                pending = await Task.Run(() => Locked(Read));
                if (pending is null) return;
                // A null naming policy keeps the record's own property names in the posted JSON.
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = JsonContent.Create(pending.Report,
                        options: new JsonSerializerOptions
                        {
                            PropertyNamingPolicy = null
                        })
                };
                request.Headers.Add("Hardware-UUID", pending.Report.HardwareUuid);
                using var response = await http.SendAsync(request);
                // A failed status, or a receipt without Accepted true, returns and keeps the file
                // for the next flush.
                if (!response.IsSuccessStatusCode) return;
                var receipt = await response.Content.ReadFromJsonAsync<Receipt>();
                if (receipt?.Accepted != true) return;
                // 処理中に別実行で新しい報告へ入れ替わることを守る
                await Task.Run(() => Locked(() =>
                {
                    // If Record saved again during the request, the new Generation differs and the
                    // newer report stays for the next flush.
                    if (Read()?.Generation == pending.Generation) File.Delete(file);
                    return true;
                }));
            }
            catch (Exception exception)
            {
                // 起動を止めず次回に再送する
                SupportLog.Current.Write("FreeUsagePending", "Warning", exception: exception);
            }
        }
        finally
        {
            // Runs on every exit after the semaphore was taken, including the early return when
            // nothing is pending.
            sending.Release();
        }
    }

    public void Dispose()
    {
        http.Dispose();
    }

    /// <summary>
    /// The file holds the Generation token beside the report.
    /// </summary>
    private sealed record Pending(
        string Generation,
        FreeUsageReport Report);

    /// <summary>
    /// A response body missing Accepted deserializes as false, which counts as not accepted.
    /// </summary>
    private sealed record Receipt(bool Accepted);
}
