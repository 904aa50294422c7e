/*
 * Checks a JSON version manifest for a newer release and installs it by downloading an installer,
 * checking its Authenticode signature with WinVerifyTrust, and launching it. FetchAsync reads the
 * manifest and ParseInfo turns it into an Info record. A caller compares Info.Version with Current
 * and passes Info.Url to DownloadAndApplyAsync. The installer runs as a separate process that this
 * code does not wait for.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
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
    /// <summary>
    /// The download client gets a long timeout for the installer, while the manifest client's short
    /// one keeps update checks from hanging.
    /// </summary>
    private static readonly HttpClient _dl = new() { Timeout = TimeSpan.FromMinutes(10) };

    public sealed record Info(System.Version Version, string Url, string Notes);

    /// <summary>
    /// An assembly without a version falls back to 0.0.0, so a manifest version such as 1.2.0
    /// compares as newer.
    /// </summary>
    public static Version Current
        => typeof(Updater).Assembly.GetName().Version ?? new Version(0, 0, 0);

    internal static Info ParseInfo(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing property or a JSON null becomes an empty string, while a non-string value
        // makes GetString throw.
        string v = root.TryGetProperty("version", out var pv) ? pv.GetString() ?? "" : "";
        string u = root.TryGetProperty("url", out var pu) ? pu.GetString() ?? "" : "";
        string n = root.TryGetProperty("notes", out var pn) ? pn.GetString() ?? "" : "";
        // Version.TryParse needs two to four numeric parts, so "1.4.2" passes but "1" or "v1.4" is
        // rejected.
        if (u.Length == 0 || !System.Version.TryParse(v, out var ver))
            throw new InvalidOperationException("version.json 형식이 올바르지 않습니다.");
        return new Info(ver, u, n);
    }

    /// <summary>네트워크는 호출자가 별도 스레드에서. URL이 틀리면 예외(조용한 실패 방지).</summary>
    public static async Task<Info> FetchAsync()
        => ParseInfo(await _http.GetStringAsync(VersionUrl));

    /// <summary>setup.exe를 받아 서명을 확인한 뒤 실행(자기 자신은 덮어쓸 수 없으므로 설치 전용 프로세스가 대신 진행).
    /// 서명이 없거나 맞지 않으면 실행하지 않고 false.</summary>
    public static async Task<bool> DownloadAndApplyAsync(string url)
    {
        string dir = Path.Combine(Path.GetTempPath(), "memo_gallebex3_update");
        // A failed delete is ignored, and File.Create below overwrites any leftover setup file.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { }
        Directory.CreateDirectory(dir);
        string setup = Path.Combine(dir, "memo_gallebex3_setup.exe");
        // The body is streamed to disk rather than buffered, and the block closes the file before
        // it is verified and launched.
        using (var resp = await _dl.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
        {
            resp.EnsureSuccessStatusCode();
            using var src = await resp.Content.ReadAsStreamAsync();
            using var dst = File.Create(setup);
            await src.CopyToAsync(dst);
        }
        // A file that fails the check is left in the temp folder but never started.
        if (!Signed(setup)) return false;
        Process.Start(new ProcessStartInfo { FileName = setup, UseShellExecute = true });
        return true;
    }

    // Authenticode 확인(WinVerifyTrust): 서명, 파일 해시, 믿을 수 있는 인증서 체인이 모두 맞으면 0
    static readonly Guid VerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref TrustData data);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { public int Size; public string Path; public IntPtr File, Subject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public IntPtr Policy, Sip; public int Ui, Revocation, Choice; public IntPtr FileInfo;
        public int StateAction; public IntPtr State, Url; public int ProvFlags, UiContext; public IntPtr Settings;
    }

    static bool Signed(string file)
    {
        var fi = new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = file };
        // TrustData refers to TrustFile by pointer, so it is copied to unmanaged memory, and
        // DestroyStructure frees the marshalled path string before FreeHGlobal.
        IntPtr p = Marshal.AllocHGlobal(fi.Size);
        Marshal.StructureToPtr(fi, p, false);
        try
        {
            var d = new TrustData { Size = Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, FileInfo = p };   // WTD_UI_NONE, WTD_CHOICE_FILE
            // Any nonzero result, such as a missing signature, a changed hash or an untrusted
            // chain, counts as unsigned.
            return WinVerifyTrust(IntPtr.Zero, VerifyV2, ref d) == 0;
        }
        finally { Marshal.DestroyStructure<TrustFile>(p); Marshal.FreeHGlobal(p); }
    }
}
