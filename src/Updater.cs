using System.Diagnostics;
using System.Text.Json;

namespace memo_gallebex3;

/// <summary>
/// 설치형 업데이트: 서버(QNAP)의 version.json으로 최신 버전을 확인하고,
/// 새 setup.exe를 받아 실행합니다.
/// </summary>
internal static class Updater
{
    public const string VersionUrl = "https://updates.example/memo_gallebex3/version.json";

    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private static readonly HttpClient _dl = new() { Timeout = TimeSpan.FromMinutes(10) };

    public sealed record Info(System.Version Version, string Url, string Notes);

    public static Version Current
        => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    internal static Info ParseInfo(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        string v = root.TryGetProperty("version", out var pv) ? pv.GetString() ?? "" : "";
        string u = root.TryGetProperty("url", out var pu) ? pu.GetString() ?? "" : "";
        string n = root.TryGetProperty("notes", out var pn) ? pn.GetString() ?? "" : "";
        if (u.Length == 0 || !System.Version.TryParse(v, out var ver))
            throw new InvalidOperationException("version.json 형식이 올바르지 않습니다.");
        return new Info(ver, u, n);
    }

    /// <summary>네트워크는 호출자가 별도 스레드에서. URL이 틀리면 예외(조용한 실패 방지).</summary>
    public static async Task<Info> FetchAsync()
        => ParseInfo(await _http.GetStringAsync(VersionUrl));

    /// <summary>setup.exe를 받아 실행(자기 자신은 덮어쓸 수 없으므로 설치 전용 프로세스가 대신 진행).</summary>
    public static async Task<bool> DownloadAndApplyAsync(string url)
    {
        string dir = Path.Combine(Path.GetTempPath(), "memo_gallebex3_update");
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        Directory.CreateDirectory(dir);
        string setup = Path.Combine(dir, "memo_gallebex3_setup.exe");
        using (var resp = await _dl.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(setup);
            await src.CopyToAsync(dst);
        }
        Process.Start(new ProcessStartInfo { FileName = setup, UseShellExecute = true });
        return true;
    }
}
