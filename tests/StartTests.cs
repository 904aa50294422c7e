/*
 * Opens the main window, checks the top menu order, the single starting session, its banner and
 * idle status, then quits.
 */
namespace memo_gallebex3.Tests;

/// <summary>1·2·36: 시작, 시작 옵션, 다시 시작하면 돌아오는 것.</summary>
public class StartTests
{
    [Fact]
    public void MainWindowOpensWithOneSessionAndCloses()
    {
        var f = Ui.Open();
        try
        {
            Assert.Equal(new[] { "파일(&F)", "편집(&E)", "서식(&O)", "보기(&V)", "모델(&M)", "권한(&P)", "창(&W)", "도움말(&H)" },
                f.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
            var t = Assert.Single(Ui.Tabs(f));
            Ui.Wait(() => Ui.Pane(t).Contains("Gallebex Code"), what: "CLI 배너");
            Ui.Wait(() => Ui.Status(f) == "○ 대기 중", what: "상태 바");
        }
        finally { Ui.Quit(f); }
        // This check sits after the finally block, so it holds only once Quit has closed and
        // disposed the form.
        Assert.True(f.IsDisposed);
    }
}
