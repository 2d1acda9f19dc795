/*
 * Checks the main form's visible text at start and how builder command-line arguments set the
 * current project in the InfoManager singleton. InfoManager.Instance is shared between tests, so
 * the second test restores IsStandAlone and the project paths in its finally block.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using SytaRex.Model;
using Xunit;

namespace SytaRex.Tests
{
    public class ProgramTests
    {
        [Fact]
        public void StartShowsTitleColumnsAndWatermark()
        {
            FrmUsbMain form = TestApp.Start();
            try
            {
                TestApp.OnUi(form, () =>
                {
                    ListView list = (ListView)form.Controls.Find("LstUsbDownloadView", true)[0];
                    Assert.Equal("InfoSOSA ダウンロード(USB)", form.Text);
                    // Column order is model, serial, state, backup, transfer, progress; the serial
                    // at index 1 is what ListTests reads.
                    Assert.Equal(new[] { "機種", "シリアル", "状態", "バックアップ", "転送", "進捗" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                    Assert.Equal("リフレッシュ", form.Controls.Find("BtnRefresh", true)[0].Text);
                    Assert.Equal("閉じる", form.Controls.Find("BtnCancel", true)[0].Text);
                    Label watermark = (Label)form.Controls.Find("lblNoItem", true)[0];
                    // No panel is started in this test, so the no-item watermark must be showing.
                    Assert.True(watermark.Visible);
                    Assert.Contains("機器をPCに接続してから電源を入れてください", watermark.Text);
                });
            }
            finally
            {
                TestApp.Close(form);
            }
        }

        [Fact]
        public void BuilderArgumentsSetTheCurrentProjectWhenItIsConsistent()
        {
            InfoManager manager = InfoManager.Instance;
            string project = TestPanel.MakeProject();
            string iscpi = Path.Combine(project, "Sample.IScpi");
            string path = "", name = "", compile = "";
            try
            {
                // FROMBUILDER with the .IScpi path; the form is closed at once because only the
                // manager's state is checked.
                TestApp.Close(TestApp.Start("FROMBUILDER", iscpi));
                Assert.False(manager.IsStandAlone);
                // Expected: the .IScpi full path, its folder, the .ISprj file name and the compile
                // name taken from the project name.
                Assert.Equal(new[] { iscpi, project, "Sample.ISprj", "Sample" }, new[] { manager.CurrentProjFullPath, manager.CurrentProjPath, manager.CurrentProjName, manager.CurrentProjCompile });
                Assert.True(manager.GenerateProjInfo(iscpi, ref path, ref name, ref compile));

                // Without is7_runtime.bin the project is inconsistent: only the full path is kept,
                // the rest is cleared, and GenerateProjInfo returns false.
                File.Delete(Path.Combine(project, "is7_runtime.bin"));
                TestApp.Close(TestApp.Start("FROMBUILDER", iscpi));
                Assert.Equal(new[] { iscpi, "", "", "" }, new[] { manager.CurrentProjFullPath, manager.CurrentProjPath, manager.CurrentProjName, manager.CurrentProjCompile });
                Assert.False(manager.GenerateProjInfo(iscpi, ref path, ref name, ref compile));
            }
            finally
            {
                manager.IsStandAlone = true;
                // The chained assignment sets both paths to empty.
                manager.CurrentProjFullPath = manager.CurrentProjPath = "";
            }
        }
    }
}
