/*
 * Gets the current time from several HTTPS time sources and merges the answers into one value that
 * can be used instead of the local clock. ReadAsync queries all sources in parallel and drops any
 * sample that fails a check. It moves each remaining sample forward by its request time and by the
 * wait for the slower requests. Consensus then keeps one sample per operator and throws unless at
 * least two operators agree within ten seconds.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Globalization;
namespace Melronex.Browser;
/// <summary>信頼済みの外部時刻取得先</summary>
/// <param name="Operator">運営主体の表示名</param>
/// <param name="Url">信頼済みの取得先</param>
/// <param name="Field">応答JSONの時刻項目名</param>
public sealed record TimeSource(string Operator, string Url, string Field);
/// <summary>利用制限用の外部時刻</summary>
public static class ExternalTime
{
    /// <summary>運営主体ごとの時刻の合意値。不一致なら例外を投げます</summary>
    /// <param name="samples">運営主体ごとのサーバー時刻</param>
    public static DateTimeOffset Consensus(
        IEnumerable<(string Operator, DateTimeOffset Time)> samples)
    {
        // Grouping by operator, ignoring case, keeps only each operator's first sample, so several
        // URLs run by one operator count once; samples from "A", "a" and "B" give two values.
        var values = samples.GroupBy(
            sample => sample.Operator,
            StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First().Time)
            .Order()
            .ToArray();
        // Throws when fewer than two operators answered or the earliest and latest differ by more
        // than ten seconds; 12:00:00 and 12:00:09 pass and return 12:00:11.
        if (values.Length < 2 || values[^1] - values[0] > TimeSpan.FromSeconds(10))
        {
            throw new IOException("複数の外部時刻サーバーで時刻を確認できません。");
        }
        // 保守的に2秒を加える
        return values[^1].AddSeconds(2);
    }
    /// <summary>複数の取得先から時刻を取得し合意値を返します</summary>
    /// <param name="sources">複数運営主体の取得先</param>
    /// <param name="cancellation">キャンセル</param>
    public static async Task<DateTimeOffset> ReadAsync(
        TimeSource[] sources,
        CancellationToken cancellation)
    {
        // With redirects turned off, a response can only come from the configured URL. The
        // response buffer is capped at 64 KiB.
        using var http = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = false
        })
        {
            Timeout = TimeSpan.FromSeconds(8),
            MaxResponseContentBufferSize = 64 * 1024
        };
        // Each source yields its operator, a nullable time and the tick count when it finished;
        // failures yield a null time instead of throwing, so one bad source does not fail
        // Task.WhenAll.
        var samples = await Task.WhenAll(sources.Select(async source =>
        {
            try
            {
                var uri = new Uri(source.Url);
                // Only https URLs without user info are queried; any other URL counts as a failed
                // sample.
                if (uri.Scheme != "https" || uri.UserInfo.Length != 0)
                {
                    throw new IOException();
                }
                var started = Environment.TickCount64;
                // A random nonce, joined with & or ? depending on whether the URL already has a
                // query, together with the no-cache headers, asks for a fresh response.
                using var request = new HttpRequestMessage(HttpMethod.Get,
                    source.Url + (source.Url.Contains('?') ? "&" : "?")
                    + "melronex_nonce=" + Guid.NewGuid().ToString("N"));
                request.Headers.CacheControl = new()
                {
                    NoCache = true,
                    NoStore = true
                };
                using var response = await http.SendAsync(request, cancellation);
                response.EnsureSuccessStatusCode();
                // キャッシュ済みの応答を拒否する
                if (response.Headers.Age > TimeSpan.Zero)
                {
                    throw new IOException();
                }
                using var json = JsonDocument.Parse(
                    await response.Content.ReadAsStringAsync(cancellation));
                var value = json.RootElement.GetProperty(source.Field).GetString()!;
                // The named field is parsed with invariant culture, and a value with no offset is
                // taken as UTC.
                var raw = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                // The request time is added to the server time, so 10:00:00.000 after 300 ms
                // becomes 10:00:00.300; a negative time or one over 8000 ms discards the sample.
                var elapsed = Environment.TickCount64 - started;
                if (elapsed is < 0 or > 8000)
                {
                    throw new IOException();
                }
                return (source.Operator,
                    Time: (DateTimeOffset?)raw.AddMilliseconds(elapsed),
                    At: Environment.TickCount64);
            }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException
                or JsonException or FormatException or KeyNotFoundException
                or TaskCanceledException)
            {
                return (source.Operator, null, Environment.TickCount64);
            }
        }));
        // Each sample moves forward by now minus its At tick, so a source that finished 2 s before
        // the last one gains 2 s.
        var now = Environment.TickCount64;
        // 取得後の経過時間を補う
        return Consensus(samples.Where(result => result.Time is not null)
            .Select(result => (result.Operator,
                result.Time!.Value.AddMilliseconds(now - result.At))));
    }
}
