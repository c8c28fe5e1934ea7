using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Melronex.Browser.Tests;

public class AccountTests
{
    /// <summary>
    /// Fake transport. It records every request with its body and answers through reply, so a test
    /// can both inspect what was sent and script the server.
    /// </summary>
    sealed class Handler(Func<HttpRequestMessage, string, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<(HttpRequestMessage Request, string Body)> Seen { get; } = [];
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read here, before reply runs. A request without content counts as "".
            string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Seen.Add((request, body));
            return reply(request, body);
        }
    }

    static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };

    static readonly DateTimeOffset T = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);
    const string Endpoint = "https://free.test/gemini-hooks/hooks/browser/free-usage";

    static JsonElement Report(string file) => JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("Report");

    [Fact]
    public void FreeUsageRecordKeepsTheEarliestAndLatestStartsForOneDevice()
    {
        string file = Path.Combine(TestData.NewFolder(), "free-usage.json");
        string uuid = "uuid-a", version = "1.0.1";
        using var usage = new FreeUsage(file, () => uuid, () => version, Endpoint, new Handler((_, _) => Json(new { Accepted = true })));
        usage.Record(T);
        // An earlier start under an older version moves FirstStartedAt back but leaves
        // LastStartedAt and the version.
        version = "1.0.0";
        usage.Record(T.AddDays(-1));
        var report = Report(file);
        Assert.Equal(T.AddDays(-1), report.GetProperty("FirstStartedAt").GetDateTimeOffset());
        Assert.Equal(T, report.GetProperty("LastStartedAt").GetDateTimeOffset());
        // The version belongs to the latest start, not to the latest call.
        Assert.Equal("1.0.1", report.GetProperty("AppVersion").GetString());
        // A new hardware uuid starts the report again, so its first start is this one.
        uuid = "uuid-b";
        usage.Record(T.AddDays(1));
        report = Report(file);
        Assert.Equal(("uuid-b", T.AddDays(1)), (report.GetProperty("HardwareUuid").GetString(), report.GetProperty("FirstStartedAt").GetDateTimeOffset()));
    }

    [Fact]
    public async Task FreeUsageFlushDeletesOnlyAnAcceptedUnchangedReport()
    {
        string file = Path.Combine(TestData.NewFolder(), "free-usage.json");
        bool accept = false, recordDuringSend = false;
        FreeUsage? usage = null;
        var handler = new Handler((_, _) =>
        {
            // A start recorded while the send is in flight changes the report, so even an accepted
            // send must keep the file.
            if (recordDuringSend) usage!.Record(T.AddHours(1));
            return Json(new { Accepted = accept });
        });
        usage = new FreeUsage(file, () => "uuid-a", () => "1.0.0", Endpoint, handler);
        usage.Record(T);
        // Not accepted, so the file stays for a later flush.
        await usage.FlushAsync();
        Assert.True(File.Exists(file));
        var (request, body) = handler.Seen.Single();
        Assert.Equal((HttpMethod.Post, Endpoint, "uuid-a"), (request.Method, request.RequestUri!.AbsoluteUri, request.Headers.GetValues("Hardware-UUID").Single()));
        Assert.Contains("\"HardwareUuid\":\"uuid-a\"", body);
        accept = recordDuringSend = true;
        await usage.FlushAsync();
        Assert.True(File.Exists(file));
        recordDuringSend = false;
        // Accepted and unchanged since sending, so now the file is deleted.
        await usage.FlushAsync();
        Assert.False(File.Exists(file));
        usage.Dispose();
    }

    const string Base = "https://sync.test/gemini-hooks/";
    static readonly string User = Guid.NewGuid().ToString();

    /// <summary>
    /// Fake sync server. Login hands out token-1, conversations echoes the sent Id and Revision as
    /// its acknowledgment, and any other path gets 404. A test can make conversations fail with
    /// another status.
    /// </summary>
    static HttpResponseMessage SyncServer(HttpRequestMessage request, string body, HttpStatusCode conversations = HttpStatusCode.OK)
    {
        // The request address must start with Base, and the rest picks the route.
        string path = request.RequestUri!.AbsoluteUri[Base.Length..];
        if (path == "hooks/browser/login") return Json(new { Token = "token-1", UserId = User, DisplayName = "利用者" });
        if (path == "hooks/browser/conversations")
        {
            if (conversations != HttpStatusCode.OK) return new HttpResponseMessage(conversations);
            using var sent = JsonDocument.Parse(body);
            return Json(new { Id = sent.RootElement.GetProperty("Id").GetString(), Revision = sent.RootElement.GetProperty("Revision").GetInt64() });
        }
        return new HttpResponseMessage(HttpStatusCode.NotFound);
    }

    static ConversationRecord Record() => new() { Prompt = "質問", Revision = 2, SyncServer = Base, SyncUserId = User };

    [Fact]
    public async Task SyncLogsInQueuesAndSendsUntilAcknowledged()
    {
        string root = TestData.NewFolder();
        var handler = new Handler((request, body) => SyncServer(request, body));
        using var sync = new ServerSync(handler, root, startTimer: false);
        string? saved = null;
        sync.SessionEstablished = (server, user, token, _) => saved = server + "|" + user + "|" + token;
        // Logged in without the trailing slash. Server comes back with it, as Base.
        await sync.LoginAsync("https://sync.test/gemini-hooks", "member-1", "secret-password");
        Assert.True(sync.IsAuthenticated);
        Assert.Equal((Base, User), (sync.Server, sync.UserId));
        Assert.Equal(Base + "|" + User + "|token-1", saved);
        Assert.Contains("\"loginId\":\"member-1\"", handler.Seen[0].Body);
        var record = Record();
        sync.Enqueue(record);
        // Enqueue writes the record into the Outbox tree, where it is found by Id.
        string queued = Directory.GetFiles(Path.Combine(root, "Outbox"), record.Id + ".json", SearchOption.AllDirectories).Single();
        await sync.FlushAsync();
        var post = handler.Seen.Last();
        Assert.Equal(Base + "hooks/browser/conversations", post.Request.RequestUri!.AbsoluteUri);
        Assert.Equal("token-1", post.Request.Headers.Authorization!.Parameter);
        Assert.True(File.Exists(queued + ".ack"));
        Assert.Equal("同期済み", sync.Status);
        // A second flush sends nothing, because the acknowledged record is skipped.
        int count = handler.Seen.Count;
        await sync.FlushAsync();
        Assert.Equal(count, handler.Seen.Count);
    }

    [Fact]
    public async Task SyncDropsTheTokenOnUnauthorizedAndKeepsTheQueue()
    {
        string root = TestData.NewFolder();
        // Login succeeds, but every conversations post answers 401.
        using var sync = new ServerSync(new Handler((request, body) => SyncServer(request, body, HttpStatusCode.Unauthorized)), root, startTimer: false);
        int rejected = 0;
        sync.AuthenticationRejected = () => rejected++;
        await sync.LoginAsync(Base, "member-1", "secret-password");
        var record = Record();
        sync.Enqueue(record);
        await sync.FlushAsync();
        Assert.False(sync.IsAuthenticated);
        Assert.Equal(1, rejected);
        Assert.StartsWith("再ログインが必要", sync.Status);
        string queued = Directory.GetFiles(Path.Combine(root, "Outbox"), record.Id + ".json", SearchOption.AllDirectories).Single();
        // No ack is written, so the record is still queued for a later send.
        Assert.False(File.Exists(queued + ".ack"));
    }

    [Fact]
    public async Task RestoredSessionOfAnotherUserIsRefused()
    {
        // The session check answers with a different UserId than the one stored, so restoring is
        // refused.
        var handler = new Handler((_, _) => Json(new { UserId = Guid.NewGuid().ToString(), DisplayName = "別人" }));
        using var sync = new ServerSync(handler, TestData.NewFolder(), startTimer: false);
        Assert.False(await sync.RestoreSessionAsync(Base, User, "stored-token"));
        Assert.False(sync.IsAuthenticated);
        var (request, _) = handler.Seen.Single();
        Assert.Equal((Base + "hooks/browser/session", "stored-token"), (request.RequestUri!.AbsoluteUri, request.Headers.Authorization!.Parameter));
    }
}
