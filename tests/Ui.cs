using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuareDex.Tests
{
    //  App を Main と同じように作って見せ、UI スレッドで動かす。アプリのデータは一時フォルダに置く。
    static class Ui
    {
        public static string Data = Path.Combine(Path.GetTempPath(), "QuareDexTests", Guid.NewGuid().ToString("N"));

        public static void Run(Action<App> body, bool fresh = true)
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Data);
            if (fresh && Directory.Exists(Data)) Directory.Delete(Data, true);
            Exception err = null;
            var t = new Thread(() =>
            {
                try
                {
                    using (var app = new App())
                    {
                        app.Show(); app.Activate(); Application.DoEvents();
                        try { body(app); } finally { app.Close(); }
                    }
                }
                catch (Exception e) { err = e; }
            });
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
            if (err != null) throw new Exception(err.Message, err);
        }

        public static string File(string name) { return Path.Combine(Data, "QuareDexCalc", name); }

        public static T Field<T>(this App app, string name)
        {
            return (T)typeof(App).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(app);
        }
        public static string Display(this App app) { return app.Field<Label>("disp").Text; }
        public static string Status(this App app) { return app.Field<Label>("info").Text; }

        //  キーパッドのボタンを順に押す。
        public static void Keys(this App app, params string[] keys)
        {
            foreach (var k in keys)
                Controls(app).OfType<Button>().Single(b => (string)b.Tag == k).PerformClick();
        }
        public static System.Collections.Generic.IEnumerable<Control> Controls(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (var y in Controls(x)) yield return y; }
        }
    }
}
