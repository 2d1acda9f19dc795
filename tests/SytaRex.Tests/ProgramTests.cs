using System.Linq;
using System.Windows.Forms;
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
                    Assert.Equal(new[] { "機種", "シリアル", "状態", "バックアップ", "転送", "進捗" }, list.Columns.Cast<ColumnHeader>().Select(c => c.Text));
                    Assert.Equal("リフレッシュ", form.Controls.Find("BtnRefresh", true)[0].Text);
                    Assert.Equal("閉じる", form.Controls.Find("BtnCancel", true)[0].Text);
                    Label watermark = (Label)form.Controls.Find("lblNoItem", true)[0];
                    Assert.True(watermark.Visible);
                    Assert.Contains("機器をPCに接続してから電源を入れてください", watermark.Text);
                });
            }
            finally
            {
                TestApp.Close(form);
            }
        }
    }
}
