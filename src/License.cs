/*
 * Decides whether this install runs as Pro by checking the saved email and key against a license
 * server over HTTP, then caches the verdict on disk. NasBackend sends GET requests built from one
 * check URL and parses the JSON replies. It gets the device-list and release endpoints by
 * replacing the script name in that URL. License is the static front: on first use it loads
 * credentials and the cached verdict from files under Program.LocalDir, rewrites the cache only
 * after a successful check, and keeps Pro for a grace period after the last successful check. A
 * release that fails is queued in a file and retried after each refresh, and Device supplies the
 * per-machine ID sent with these calls.
 */
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace memo_gallebex3;

/// <summary>
/// One registered device as the list endpoint reports it; LastSeen is null when the server omits
/// the time or sends one that does not parse.
/// </summary>
internal record DeviceInfo(string Id, DateTime? LastSeen);

// 라이선스 API 서버와 통신하는 백엔드.
// 활성화·확인은 서버가 기기 한도·만료·철회를 판정한다.
internal sealed class NasBackend
{
    // 싱글턴: 라이선스 확인마다 HttpClient를 새로 만들면 소켓이 남는다.
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(8) };
    /// <summary>
    /// Full check-endpoint URL. The list and release methods get their endpoints from it by text
    /// replacement of the check script name, so a URL without that name is used unchanged for them.
    /// </summary>
    private readonly string _url;

    public NasBackend(string checkUrl) => _url = checkUrl;

    // 마지막 서버 응답의 거절 사유(reason)를 보관한다.
    public static string? LastReason;

    /// <summary>
    /// Blank email or key returns Free with no network call. A non-success status, the 8-second
    /// timeout, cancellation or malformed JSON all throw to the caller, and RefreshAsync treats any
    /// throw as offline.
    /// </summary>
    public async Task<LicenseStatus> CheckAsync(string email, string token, CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim();
        if (email.Length == 0 || token.Length == 0) return LicenseStatus.Free;
        var url = $"{_url}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}"
                  + $"&device={Uri.EscapeDataString(Device.Id)}";
        using var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var root = doc.RootElement;
        // Only the JSON literal true counts; a string "true", a number or a missing field all mean
        // inactive.
        bool active = root.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True;
        // Plan falls back to free when the field is absent or JSON null.
        string plan = root.TryGetProperty("plan", out var p) ? p.GetString() ?? "free" : "free";
        // When the reply has no string email, the trimmed email that was sent is kept.
        string? respEmail = root.TryGetProperty("email", out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : email;
        // Overwritten on every parsed reply, so an absent or empty reason clears the previous one;
        // the dialog reads it right after a failed activation.
        LastReason = root.TryGetProperty("reason", out var rs) && rs.ValueKind == JsonValueKind.String
            && (rs.GetString() ?? "").Length > 0
            ? rs.GetString() : null;
        DateTime? expires = null;
        // A time without an offset is taken as UTC, and one with an offset is converted; for
        // example, a value ending in +09:00 is shifted back nine hours.
        if (root.TryGetProperty("expiresAt", out var x) && x.ValueKind == JsonValueKind.String
            && DateTime.TryParse(x.GetString(), null,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
            expires = dt;
        return new LicenseStatus(active, expires, plan, respEmail);
    }

    /// <summary>
    /// Releases this machine's own device ID under the given credentials.
    /// </summary>
    public Task ReleaseAsync(string email, string token, CancellationToken ct)
        => ReleaseDeviceAsync(email, token, Device.Id, ct);

    // 등록된 기기 목록(mc_devices.php).
    public async Task<IReadOnlyList<DeviceInfo>> ListDevicesAsync(string email, string token, CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim();
        // Blank credentials give an empty list rather than null, which callers of
        // License.ListDevicesAsync read as "no devices".
        if (email.Length == 0 || token.Length == 0) return Array.Empty<DeviceInfo>();
        var url = $"{_url.Replace("mc_check.php", "mc_devices.php")}?email={Uri.EscapeDataString(email)}"
                  + $"&token={Uri.EscapeDataString(token)}";
        using var resp = await _http.GetAsync(url, ct);
        resp.EnsureSuccessStatusCode();
        using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        var list = new List<DeviceInfo>();
        if (doc.RootElement.TryGetProperty("devices", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var d in arr.EnumerateArray())
            {
                string id = d.TryGetProperty("id", out var pid) && pid.ValueKind == JsonValueKind.String
                    ? pid.GetString() ?? "" : "";
                // Entries without a non-empty string id are skipped, not reported.
                if (id.Length == 0) continue;
                DateTime? last = null;
                if (d.TryGetProperty("lastSeen", out var ls) && ls.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(ls.GetString(), null,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dt))
                    last = dt;
                list.Add(new DeviceInfo(id, last));
            }
        return list;
    }

    // 지정한 기기를 이 키에서 제거한다.
    public async Task ReleaseDeviceAsync(string email, string token, string deviceId, CancellationToken ct)
    {
        email = (email ?? "").Trim(); token = (token ?? "").Trim(); deviceId = (deviceId ?? "").Trim();
        // Blank input returns without a request and without throwing, so
        // License.ReleaseDeviceAsync reports true in that case.
        if (email.Length == 0 || token.Length == 0 || deviceId.Length == 0) return;
        var release = _url.Replace("mc_check.php", "mc_release.php");
        var url = $"{release}?email={Uri.EscapeDataString(email)}&token={Uri.EscapeDataString(token)}"
                  + $"&device={Uri.EscapeDataString(deviceId)}";
        using var resp = await _http.GetAsync(url, ct);
        // Only the status is checked; the reply body is not read.
        resp.EnsureSuccessStatusCode();
    }
}

// 라이선스 관리.
//  - 이메일·키로 활성화하고, 만료·철회·기기 한도는 매 확인마다 서버가 판정한다.
//  - 오프라인이면 마지막 온라인 확인 후 7일간 Pro를 유지한다.
//  - 반납에 실패한 기기는 다음 온라인 확인 때 다시 반납한다.
internal static class License
{
    /// <summary>
    /// Check-script endpoint; the device and release endpoints are derived from its script name.
    /// </summary>
    public const string CheckUrl = "https://license.example/app-license/mc_check.php";

    // 오프라인 유예(마지막 온라인 확인 후 이 기간 동안 Pro 유지). 만료 시각(expires) 판정과는 별개.
    public static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    /// <summary>
    /// Replaced through UseBackend, which also runs a blocking refresh against the new backend.
    /// </summary>
    private static NasBackend _backend = new(CheckUrl);

    // 주입 지점(테스트/스텁용) — 배포는 CheckUrl을 쓴다.
    public static void UseBackend(NasBackend b) { _backend = b; Refresh(); }

    private static string _email = "";
    private static string _token = "";
    /// <summary>
    /// Email on the first line, key on the second.
    /// </summary>
    private static string CredFile => Path.Combine(Program.LocalDir, "license.txt");
    /// <summary>
    /// Holds "flag|last check|expiry", e.g. "1|&lt;round-trip UTC time&gt;|" when there is no
    /// expiry.
    /// </summary>
    private static string CacheFile => Path.Combine(Program.LocalDir, "license_cache.txt");
    /// <summary>
    /// Email and key of a deactivated license whose server release has not yet gone through.
    /// </summary>
    private static string PendingFile => Path.Combine(Program.LocalDir, "pending_release.txt");
    /// <summary>
    /// Set true only by a successful server check or by loading a cache that a successful check
    /// wrote.
    /// </summary>
    private static bool _cachedPro;
    /// <summary>
    /// MinValue makes the grace test in IsPro fail, so no check means no Pro.
    /// </summary>
    private static DateTime _lastCheckUtc = DateTime.MinValue;
    private static bool _loaded;

    // 상태 표시용(저장된 캐시의 만료 시각, UTC).
    public static DateTime? ExpiresAt { get; private set; }

    // 마지막 확인에 실패(오프라인)했는지.
    public static bool IsOffline { get; private set; }

    /// <summary>사용자에게 보여줄 이메일(저장된 값). 설정 창 초기화용.</summary>
    public static string Email { get { EnsureLoaded(); return _email; } }

    /// <summary>이 PC의 기기 ID.</summary>
    public static string ThisDeviceId => Device.Id;

    /// <summary>활성화에 쓴 이메일·토큰(서버 기기 조회/해제에 사용). 미활성이면 둘 다 빈 문자열.</summary>
    internal static (string Email, string Token) SavedCreds { get { EnsureLoaded(); return (_email, _token); } }

    /// <summary>Pro 여부 = (캐시된 활성 확인 결과) AND (마지막 온라인 확인이 유예 기간 내).</summary>
    public static bool IsPro
    {
        get
        {
            EnsureLoaded();
            // For example, a last check 3 days ago gives Pro if the cached flag is 1, but after 8
            // days it gives free even with the flag still set.
            return _cachedPro && DateTime.UtcNow - _lastCheckUtc < OfflineGrace;
        }
    }

    private static void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before the reads, so an unreadable file is tried only once per process instead of on
        // every property access.
        _loaded = true;
        try
        {
            if (File.Exists(CredFile))
            {
                var c = File.ReadAllLines(CredFile);
                if (c.Length >= 1) _email = c[0];
                if (c.Length >= 2) _token = c[1];
            }
        }
        catch { /* 손상 시 미활성으로 간주 */ }
        try
        {
            if (File.Exists(CacheFile))
            {
                var parts = File.ReadAllText(CacheFile).Split('|');
                // With fewer than two fields the defaults stay. An unparseable timestamp leaves
                // _lastCheckUtc at MinValue, so IsPro stays false even when the flag is 1.
                if (parts.Length >= 2)
                {
                    _cachedPro = parts[0].Trim() == "1";
                    if (DateTime.TryParse(parts[1].Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
                        _lastCheckUtc = t;
                }
                // An empty third field, which means no expiry, fails to parse and leaves ExpiresAt
                // null.
                if (parts.Length >= 3 && DateTime.TryParse(parts[2].Trim(), CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var exp))
                    ExpiresAt = exp;
            }
        }
        catch { }
    }

    /// <summary>이메일·키를 저장하고 서버 확인. true = 확인 후 Pro 상태(오프라인이면 캐시 기준).</summary>
    public static async Task<bool> ActivateAsync(string email, string token)
    {
        // Loading first keeps a later lazy load from replacing the new credentials with the old
        // file contents if the write below fails.
        EnsureLoaded();
        _email = (email ?? "").Trim();
        _token = (token ?? "").Trim();
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            File.WriteAllLines(CredFile, new[] { _email, _token });
        }
        catch { }

        // Drops any queued release; otherwise the flush at the end of RefreshAsync would release
        // this device ID, possibly under the credentials just entered.
        try { if (File.Exists(PendingFile)) File.Delete(PendingFile); }
        catch { }

        // 오프라인이면 캐시는 갱신하지 않는다 — 서버 확인에 성공했을 때만 RefreshAsync가 캐시를 쓴다.
        await RefreshAsync().ConfigureAwait(false);
        // Offline, this is the cached verdict, so a still-valid cached Pro returns true even
        // though the new key was not checked.
        return IsPro;
    }

    /// <summary>이 기기의 라이선스를 해제(기기 등록 반납). 서버 반납에 성공하면 true.</summary>
    public static async Task<bool> DeactivateAsync()
    {
        EnsureLoaded();
        bool released = false;
        try
        {
            if (_email.Length > 0 && _token.Length > 0)
            {
                // Releases only this machine's device ID; other devices on the key are untouched.
                await _backend.ReleaseAsync(_email, _token, CancellationToken.None).ConfigureAwait(false);
                released = true;
            }
        }
        catch { }

        // 온라인 반납에 실패하면 다음 온라인 시 재시도한다.
        if (!released && _email.Length > 0 && _token.Length > 0)
            SavePendingRelease(_email, _token);

        // Local state is cleared whether or not the server release worked.
        _email = ""; _token = "";
        _cachedPro = false; _lastCheckUtc = DateTime.MinValue;
        ExpiresAt = null;
        try { if (File.Exists(CredFile)) File.Delete(CredFile); }
        catch { }
        // Writes a non-Pro cache with a MinValue check time and no expiry.
        SaveCache();
        return released;
    }

    /// <summary>동기 래퍼.</summary>
    public static void Refresh() => RefreshAsync().GetAwaiter().GetResult();

    /// <summary>
    /// 서버(mc_check.php)로 라이선스를 확인하고, 확인에 성공하면 캐시를 덮어쓴다.
    /// </summary>
    public static async Task RefreshAsync()
    {
        EnsureLoaded();
        try
        {
            // Blank credentials return Free without a request, which counts as a successful check.
            // IsActiveNow also requires ExpiresAt to be absent or in the future, so an active
            // reply with a past expiry still drops to free.
            var status = await _backend.CheckAsync(_email, _token, CancellationToken.None).ConfigureAwait(false);

            // 만료·비활성·기기 초과는 모두 무료(_cachedPro=false)로 내린다.
            _cachedPro = status.IsActiveNow;
            // Any successful reply, even a non-active one, restarts the grace clock.
            _lastCheckUtc = DateTime.UtcNow;
            ExpiresAt = status.ExpiresAt;
            // The server's email replaces the local one in memory only; the credentials file keeps
            // the typed value.
            if (!string.IsNullOrEmpty(status.Email)) _email = status.Email;
            IsOffline = false;
            SaveCache();
        }
        catch
        {
            // The cache is left as it was, so a cached Pro lasts until the grace period runs out.
            IsOffline = true;
        }

        // Runs after both online and failed checks; a failed flush keeps the file for the next
        // call.
        await TryFlushPendingReleaseAsync().ConfigureAwait(false);
    }

    // ---------- 기기 조회·해제 — mc_devices.php / mc_release.php ----------

    /// <summary>등록된 기기 목록. 실패 시 null(null=확인 불가, 빈 리스트=기기 없음).</summary>
    public static async Task<IReadOnlyList<DeviceInfo>?> ListDevicesAsync(string email, string token)
    {
        try
        {
            // Null means the server could not be asked, and an empty list means it answered with
            // no devices.
            return await _backend.ListDevicesAsync((email ?? "").Trim(), (token ?? "").Trim(), CancellationToken.None)
                                 .ConfigureAwait(false);
        }
        catch { return null; }
    }

    /// <summary>지정한 기기를 이 라이선스에서 제거(기기 등록 반납).</summary>
    public static async Task<bool> ReleaseDeviceAsync(string email, string token, string deviceId)
    {
        try
        {
            await _backend.ReleaseDeviceAsync((email ?? "").Trim(), (token ?? "").Trim(), (deviceId ?? "").Trim(), CancellationToken.None)
                          .ConfigureAwait(false);
            // True means no exception was thrown, including when the backend skipped the request
            // for blank input.
            return true;
        }
        catch { return false; }
    }

    private static void SaveCache()
    {
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            // Uses the "o" round-trip format, which EnsureLoaded parses back with the invariant
            // culture.
            File.WriteAllText(CacheFile,
                (_cachedPro ? "1" : "0") + "|" + _lastCheckUtc.ToString("o", CultureInfo.InvariantCulture) + "|" +
                (ExpiresAt?.ToString("o", CultureInfo.InvariantCulture) ?? ""));
        }
        catch { }
    }

    private static void SavePendingRelease(string email, string token)
    {
        try
        {
            Directory.CreateDirectory(Program.LocalDir);
            // Overwrites any earlier entry, so only the most recent credentials stay queued.
            File.WriteAllLines(PendingFile, new[] { email, token });
        }
        catch { }
    }

    private static async Task TryFlushPendingReleaseAsync()
    {
        try
        {
            if (!File.Exists(PendingFile)) return;
            var lines = File.ReadAllLines(PendingFile);
            var email = lines.Length > 0 ? lines[0].Trim() : "";
            var token = lines.Length > 1 ? lines[1].Trim() : "";
            // A file without both values is deleted without a request.
            if (email.Length == 0 || token.Length == 0) { File.Delete(PendingFile); return; }
            await _backend.ReleaseAsync(email, token, CancellationToken.None).ConfigureAwait(false);
            // Deleted only after the release succeeds; a throw goes to the catch and keeps the
            // file.
            File.Delete(PendingFile);
        }
        catch { /* 오프라인 등 — 다음 온라인 시 재시도 */ }
    }
}

/// <summary>서버 확인 결과.</summary>
internal sealed record LicenseStatus(bool Active, DateTime? ExpiresAt, string Plan, string? Email)
{
    /// <summary>
    /// Returned for blank credentials; inactive, with no expiry and no email.
    /// </summary>
    public static readonly LicenseStatus Free = new(false, null, "free", null);

    /// <summary>활성이고 만료 전.</summary>
    public bool IsActiveNow => Active && (ExpiresAt is not DateTime exp || exp > DateTime.UtcNow);
}

/// <summary>이 PC의 기기 ID — 한 번 만들어 Program.LocalDir에 보관.</summary>
internal static class Device
{
    private static string? _id;

    /// <summary>
    /// Loaded on first use and then held for the process.
    /// </summary>
    public static string Id => _id ??= Load();

    private static string Load()
    {
        var file = Path.Combine(Program.LocalDir, "device_id.txt");
        // A stored non-empty ID is reused, so the server sees the same device across runs.
        try { if (File.Exists(file)) { var s = File.ReadAllText(file).Trim(); if (s.Length > 0) return s; } } catch { }
        // 32 hex characters with no hyphens.
        var id = Guid.NewGuid().ToString("N");
        // If this write fails, each process run creates and sends a new ID.
        try { Directory.CreateDirectory(Program.LocalDir); File.WriteAllText(file, id); } catch { }
        return id;
    }
}
