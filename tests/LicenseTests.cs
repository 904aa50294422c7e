/*
 * LoopServer is a loopback HTTP server on an OS-chosen port that records each request path and
 * answers with the JSON returned by a supplied function. The tests use it to check NasBackend and
 * License against server refusals, offline errors, the cached Pro grace period and deferred
 * release. Refuse maps the token in the query to a refusal reason and never answers active.
 * Restore runs in finally: it deactivates, deletes the pending release and license cache files,
 * and points the backend back at License.CheckUrl.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace memo_gallebex3.Tests;

/// <summary>테스트의 라이선스 서버 (127.0.0.1): 요청 경로를 모으고 answer의 JSON으로 답한다 (null이면 500).</summary>
internal sealed class LoopServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS choose a free port, and Url reads that port from LocalEndpoint after
    /// Start.
    /// </summary>
    readonly TcpListener _l = new(IPAddress.Loopback, 0);
    bool _done;
    public readonly List<string> Paths = new();
    public string Url => $"http://127.0.0.1:{((IPEndPoint)_l.LocalEndpoint).Port}/app-license/mc_check.php";

    public LoopServer(Func<string, string?> answer)
    {
        _l.Start();
        // The accept loop handles one request per connection. It takes the path from the request
        // line, skips headers up to the blank line, records the path under a lock and writes a
        // Connection: close reply, and the catch ignores any exception.
        Task.Run(() =>
        {
            while (!_done)
                try
                {
                    using var c = _l.AcceptTcpClient();
                    var r = new StreamReader(c.GetStream(), Encoding.ASCII);
                    var path = (r.ReadLine() ?? "").Split(' ')[1];
                    while (r.ReadLine() is { Length: > 0 }) { }
                    lock (Paths) Paths.Add(path);
                    var body = answer(path);
                    // A null answer produces a 500 with an empty body, and Content-Length counts
                    // UTF-8 bytes rather than characters.
                    var b = Encoding.UTF8.GetBytes($"HTTP/1.1 {(body == null ? "500 Oops" : "200 OK")}\r\nContent-Length: {Encoding.UTF8.GetByteCount(body ?? "")}\r\nConnection: close\r\n\r\n{body}");
                    c.GetStream().Write(b, 0, b.Length);
                }
                catch { }
        });
    }

    /// <summary>
    /// _done is set before Stop, so a failed accept after Stop lets the loop see _done and end.
    /// </summary>
    public void Dispose() { _done = true; _l.Stop(); }
}

/// <summary>32 그리고 라이선스 규칙: 서버의 거절, 오프라인 유예, 반납 재시도. 앱은 늘 무료로 남는다.</summary>
public class LicenseTests
{
    /// <summary>토큰에 따라 거절하는 서버 — 활성이라고 답하는 일은 없다.</summary>
    static string? Refuse(string path)
    {
        // The token ERR yields null, which the server turns into a 500 reply.
        if (path.Contains("token=ERR")) return null;
        // DL, EX and IN map to the three refusal reasons, and any other token gets active false
        // with no reason field.
        string why = path.Contains("token=DL") ? "device_limit" : path.Contains("token=EX") ? "expired" : path.Contains("token=IN") ? "inactive" : "";
        return why == "" ? "{\"active\":false}" : "{\"active\":false,\"reason\":\"" + why + "\"}";
    }

    static T Run<T>(Func<Task<T>> a) => Task.Run(a).Result;   // UI 동기화 문맥 밖에서

    static string LocalFile(string name) => Path.Combine(Program.LocalDir, name);

    /// <summary>무료로, 닿지 않는 서버로 되돌린다.</summary>
    static void Restore() => Task.Run(async () =>
    {
        // Deactivation comes before the files are deleted and the backend is reset.
        await License.DeactivateAsync();
        foreach (var n in new[] { "pending_release.txt", "license_cache.txt", "license.txt" }) File.Delete(LocalFile(n));
        License.UseBackend(new NasBackend(License.CheckUrl));
    }).Wait();

    [Fact]
    public void LicenseDialogShowsFreeAndDeviceAndTheServerReason()
    {
        using var srv = new LoopServer(Refuse);
        License.UseBackend(new NasBackend(srv.Url));
        var f = Ui.Open();
        try
        {
            string? status = null, device = null, box = null;
            Ui.Answer<LicenseDialog>(d =>
            {
                status = Ui.Get<Label>(d, "_status").Text;
                device = Ui.Get<Label>(d, "_device").Text;
                Ui.Get<TextBox>(d, "_email").Text = "me@example.com";
                Ui.Get<TextBox>(d, "_key").Text = "DL";
                d.BeginInvoke(new Action(Ui.Get<Button>(d, "_activate").PerformClick));   // 타이머 밖에서: 안내 창이 바로 뜰 수 있다
            });
            // The handler captures the message text, then cancels the license dialog so that the
            // menu call returns.
            Ui.AnswerBox(DialogResult.OK, s => { box = s; Application.OpenForms.OfType<LicenseDialog>().Single().DialogResult = DialogResult.Cancel; });
            Ui.Menu(f, "도움말", "라이선스").PerformClick();
            Assert.Equal("무료 사용 중", status);
            // The device label shows the first 8 characters of Device.Id.
            Assert.Equal("기기 ID " + Device.Id[..8], device);
            Assert.StartsWith("기기 한도를 초과했어요", box);
            // The activation query carries the URL-encoded email, the token and the full device
            // id.
            Assert.Contains(srv.Paths, p => p.StartsWith("/app-license/mc_check.php?email=me%40example.com&token=DL&device=" + Device.Id));
            Assert.False(License.IsPro);
        }
        finally { Ui.Quit(f); Restore(); }
    }

    [Fact]
    public void ServerRefusalsLeaveTheLicenceInactiveWithTheReason()
    {
        using var srv = new LoopServer(Refuse);
        var nas = new NasBackend(srv.Url);
        try
        {
            foreach (var (token, reason) in new[] { ("DL", "device_limit"), ("EX", "expired"), ("IN", "inactive") })
            {
                // Each refusal returns an inactive status and leaves its reason in the static
                // LastReason.
                Assert.False(Run(() => nas.CheckAsync("a@b.c", token, default)).IsActiveNow);
                Assert.Equal(reason, NasBackend.LastReason);
            }
            Run(() => nas.CheckAsync("a@b.c", "OK", default));
            Assert.Null(NasBackend.LastReason);                     // 사유 없는 답은 지난 사유를 지운다
            int asked = srv.Paths.Count;
            // A whitespace-only email returns LicenseStatus.Free, and the unchanged path count
            // shows that no request was sent.
            Assert.Same(LicenseStatus.Free, Run(() => nas.CheckAsync(" ", "DL", default)));
            Assert.Equal(asked, srv.Paths.Count);                  // 이메일 없으면 묻지 않는다
            // The first argument is true, but an expiry one minute in the past still makes
            // IsActiveNow false.
            Assert.False(new LicenseStatus(true, DateTime.UtcNow.AddMinutes(-1), "pro", null).IsActiveNow);   // 만료 지남
            // License로: 활성화는 거절 사유와 함께 false, 서버 오류는 오프라인
            License.UseBackend(nas);
            Assert.False(Run(() => License.ActivateAsync("a@b.c", "EX")));
            // A refusal from the server is not treated as offline.
            Assert.Equal(("expired", false, false), (NasBackend.LastReason, License.IsOffline, License.IsPro));
            // ERR makes the server reply 500, and License counts that as offline.
            Assert.False(Run(() => License.ActivateAsync("a@b.c", "ERR")));
            Assert.True(License.IsOffline);
        }
        finally { Restore(); }
    }

    [Fact]
    public void CachedProLapsesAfterSevenDaysOffline()
    {
        Directory.CreateDirectory(Program.LocalDir);
        try
        {
            // All three cache contents must leave IsPro false: Pro cached 8 days ago, a date that
            // cannot be parsed, and a 0 flag. _loaded is reset each time so the cache file is read
            // again.
            foreach (var cache in new[] { "1|" + DateTime.UtcNow.AddDays(-8).ToString("o") + "|", "1|not a date|", "0|" + DateTime.UtcNow.ToString("o") + "|" })
            {
                File.WriteAllText(LocalFile("license_cache.txt"), cache);
                Ui.Set(typeof(License), "_loaded", false);
                Assert.False(License.IsPro, cache);
            }
        }
        finally { Restore(); }
    }

    [Fact]
    public void FailedReleaseIsRetriedOnTheNextRefresh()
    {
        using var srv = new LoopServer(Refuse);
        try
        {
            License.UseBackend(new NasBackend(srv.Url));
            Run(() => License.ActivateAsync("a@b.c", "IN"));
            // 서버에 닿지 않으면 반납을 미뤄 둔다
            Task.Run(() => License.UseBackend(new NasBackend("http://127.0.0.1:9/app-license/mc_check.php"))).Wait();
            Assert.False(Run(() => License.DeactivateAsync()));
            Assert.Equal(new[] { "a@b.c", "IN" }, File.ReadAllLines(LocalFile("pending_release.txt")));
            // 다음 확인 때 mc_release.php로 보내고 지운다
            Task.Run(() => License.UseBackend(new NasBackend(srv.Url))).Wait();
            Assert.Equal("/app-license/mc_release.php?email=a%40b.c&token=IN&device=" + Device.Id, srv.Paths.Last());
            Assert.False(File.Exists(LocalFile("pending_release.txt")));
        }
        finally { Restore(); }
    }
}
