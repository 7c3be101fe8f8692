using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace QuareDex.Tests
{
    public class AppTests
    {
        [Fact]
        public void Start_ShowsMenusAndKeypad_AndKeysCalculate()
        {
            Ui.Run(app =>
            {
                Assert.Equal(new[] { "テープ", "設定", "使い方" }, app.MainMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text));
                Assert.Equal(25, Ui.Controls(app).OfType<Button>().Count());
                app.Keys("1", "0", "0", "0", "+", "1", "0", "%", "=");
                Assert.Equal("1,100", app.Display());
            });
        }
    }
}
