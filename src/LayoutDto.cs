namespace memo_gallebex3
{
    /// <summary>
    /// 페인 레이아웃 저장용 JSON 직렬화 DTO.
    /// System.Text.Json은 {"Cols":2,"Rows":2,"Panes":[{"Col":0,"Row":0,...}]} 형식에
    /// 공개 속성이 필요하다.
    /// </summary>
    public sealed class LayoutDto
    {
        public int Cols { get; set; } = 2;
        public int Rows { get; set; } = 2;
        public List<PaneDto> Panes { get; set; } = new();
    }

    public sealed class PaneDto
    {
        public int Col { get; set; }
        public int Row { get; set; }
        public string Name { get; set; } = "메모";
        public string SessionId { get; set; } = "";
        public string WorkDir { get; set; } = "";
        public string Agent { get; set; } = "gallebex";
        public string Custom { get; set; } = "";
        public string ParentName { get; set; } = "";   // 폴더 이름 (빈 문자열이면 폴더 없음)
        public int ParentColor { get; set; } = -1;      // 폴더 색 (-1 = 아직 안 정함)
        public string Mode { get; set; } = "auto";
        public bool Remote { get; set; } = true;
        public bool Pinned { get; set; }   // 고정 앱
        public int ColSpan { get; set; } = 1; // 카드 합치기
        public int RowSpan { get; set; } = 1;
    }

    /// <summary>나중에 보내기(오프라인 큐) 한 건 — queue.json.</summary>
    public sealed class QueuedMsg
    {
        public string SessionId { get; set; } = "";
        public string TabName { get; set; } = "";
        public string Text { get; set; } = "";
        public DateTime At { get; set; }
    }
}
