/*
 * Holds the app's fixed look-and-feel tables: a colour record type, three complete designs, the
 * terminal skins with their CLI theme names, an eight-colour session palette, a shared UI font,
 * the permission modes, the Shift+Tab byte sequence and a pattern for pasted login codes. None of
 * it has logic; it is static readonly data read elsewhere in the partial class. Readonly fixes
 * only the array references, so array slots and DesignTheme fields can still be changed at run
 * time.
 */
using System.Text.RegularExpressions;

namespace memo_gallebex3;

/// <summary>앱 디자인 한 벌 — 메뉴·탭 줄·세션 바·편집 바·상태 바 색.</summary>
internal sealed class DesignTheme
{
    /// <summary>
    /// Both default to an empty string, so an instance built without them never holds null here.
    /// </summary>
    public string Id = "", Name = "";
    /// <summary>
    /// False unless set, and among the three Designs only the console entry sets it.
    /// </summary>
    public bool Dark;
    /// <summary>
    /// Color is a struct, so an unset field stays Color.Empty. Each of the three Designs assigns
    /// all twenty colours.
    /// </summary>
    public Color Window, MenuBg, MenuFg, TabBg, TabSel, TabUnsel, TabText, TabAccent, TabCloseGray, TabCloseCircle, TabPlusGray,
                 StatusBg, StatusRight, ContentBg, EditBarBg, EditBtnBg, EditBtnFg, BandBg, BandLine, BandText;
}

internal sealed partial class MainForm
{
    /// <summary>
    /// Each entry has its own Id ("memo", "classic", "console"). Two light designs come first, then
    /// the dark console design.
    /// </summary>
    internal static readonly DesignTheme[] Designs =
    {
        new() { Id = "memo", Name = "메모 (흰색)", Window = Color.White, MenuBg = Color.White, MenuFg = Color.Black,
                TabBg = Color.White, TabSel = Color.White, TabUnsel = Color.White, TabText = C(43, 43, 43), TabAccent = C(37, 99, 235),
                TabCloseGray = C(150, 155, 165), TabCloseCircle = C(232, 234, 238), TabPlusGray = C(120, 124, 132),
                StatusBg = Color.White, StatusRight = C(112, 116, 122), ContentBg = Color.White, EditBarBg = Color.White,
                EditBtnBg = Color.White, EditBtnFg = C(37, 99, 235), BandBg = Color.White, BandLine = C(228, 231, 236), BandText = C(43, 43, 43) },
        new() { Id = "classic", Name = "클래식", Window = Color.White, MenuBg = C(247, 247, 247), MenuFg = Color.Black,
                TabBg = C(232, 234, 238), TabSel = Color.White, TabUnsel = C(221, 224, 230), TabText = C(43, 43, 43), TabAccent = C(26, 115, 232),
                TabCloseGray = C(120, 124, 132), TabCloseCircle = C(208, 212, 219), TabPlusGray = C(100, 104, 110),
                StatusBg = C(240, 240, 240), StatusRight = C(112, 116, 122), ContentBg = C(206, 211, 222), EditBarBg = C(243, 244, 246),
                EditBtnBg = Color.White, EditBtnFg = C(26, 115, 232), BandBg = C(246, 247, 249), BandLine = C(208, 212, 219), BandText = C(43, 43, 43) },
        new() { Id = "console", Name = "콘솔 (어두운)", Dark = true, Window = C(24, 26, 31), MenuBg = C(32, 35, 41), MenuFg = C(220, 223, 228),
                TabBg = C(32, 35, 41), TabSel = C(45, 49, 57), TabUnsel = C(32, 35, 41), TabText = C(220, 223, 228), TabAccent = C(88, 166, 255),
                TabCloseGray = C(138, 147, 160), TabCloseCircle = C(57, 64, 74), TabPlusGray = C(160, 167, 178),
                StatusBg = C(32, 35, 41), StatusRight = C(138, 147, 160), ContentBg = C(24, 26, 31), EditBarBg = C(32, 35, 41),
                EditBtnBg = C(45, 49, 57), EditBtnFg = C(88, 166, 255), BandBg = C(32, 35, 41), BandLine = C(58, 65, 75), BandText = C(220, 223, 228) },
    };

    /// <summary>터미널 스킨: (id, 이름, CLI 테마).</summary>
    internal static readonly (string, string, string)[] Skins =
    {
        ("light", "밝게", "light-daltonized"),
        ("dark", "어둡게", "dark"),
        ("blue", "파랑", "dark-daltonized"),
    };

    /// <summary>세션 색 (바 왼쪽 띠·편집 타일).</summary>
    private static readonly Color[] Palette =
    {
        C(66, 133, 244), C(52, 168, 83), C(251, 140, 0), C(142, 68, 173),
        C(0, 150, 136), C(229, 57, 53), C(249, 168, 37), C(216, 27, 96),
    };

    /// <summary>
    /// Created once per process and held in a static field, so every use shares this one Font
    /// instance.
    /// </summary>
    private static readonly Font UiFont = new("맑은 고딕", 9.5f);

    /// <summary>권한 모드 (mode, 라벨) — PermIdxOf 순서.</summary>
    internal static readonly (string, string)[] PermModes =
    {
        ("default", "기본 (매번 확인)"),
        ("accept-edits", "편집 자동 승인"),
        ("plan", "계획 모드"),
        ("auto", "자동"),
    };

    /// <summary>터미널의 Shift+Tab.</summary>
    private static readonly byte[] ShiftTab = { 0x1b, (byte)'[', (byte)'Z' };

    /// <summary>브라우저에서 복사한 로그인 코드 모양.</summary>
    private static readonly Regex _oauthRe = new(@"^[A-Za-z0-9_\-]{20,}(#[A-Za-z0-9_\-]+)?$");
}
