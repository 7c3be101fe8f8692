/*
 * Test helpers that create the window as Main would, then show it and drive it on a dedicated STA
 * thread, with the app's files kept in a temporary folder. Private members of App are reached
 * through reflection. Extension methods press buttons, type characters, send command keys, click
 * menu items, and read the display, status and tape. Answer replies to modal dialogs from a timer,
 * and Wait pumps messages until the window manager catches up. Test parallelization is off because
 * tests share this folder, the environment variable, the clipboard and focus.
 */
using System;
using System.Collections.Generic;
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
        /// <summary>
        /// One folder per test process, under the system temp path.
        /// </summary>
        public static readonly string Data = Path.Combine(Path.GetTempPath(), "QuareDexTests", Guid.NewGuid().ToString("N"));
        const BindingFlags Any = BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        public static void Run(Action<App> body, bool fresh = true)
        {
            // File expects the app's files under Data/QuareDexCalc. Fresh runs delete Data first,
            // while fresh: false keeps whatever an earlier run saved.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Data);
            if (fresh && Directory.Exists(Data)) Directory.Delete(Data, true);
            Sta(() =>
            {
                using (var app = new App())
                {
                    app.Show(); Activate(app);
                    // The window is closed even when an assertion fails, so the next test starts
                    // without it.
                    try { body(app); } finally { app.Close(); }
                }
            });
        }

        static void Activate(Form f)
        {
            if (Form.ActiveForm != f) f.Activate();
            Wait(() => Form.ActiveForm == f);
        }
        //  ウィンドウマネージャーの返事を待つ。
        public static void Wait(Func<bool> done)
        {
            // Gives up after 100 tries of 20 ms, about two seconds, without failing, so callers
            // assert on the state afterwards.
            for (int i = 0; i < 100 && !done(); i++) { Application.DoEvents(); Thread.Sleep(20); }
        }

        public static void Sta(Action body)
        {
            Exception err = null;
            // An exception on the STA thread is caught and rethrown on the calling thread with its
            // full text, so the test sees the failure.
            var t = new Thread(() => { try { body(); } catch (Exception e) { err = e; } });
            t.SetApartmentState(ApartmentState.STA);
            t.Start(); t.Join();
            if (err != null) throw new Exception(err.ToString());
        }

        public static string File(string name) { return Path.Combine(Data, "QuareDexCalc", name); }

        public static object Call(this App app, string name, params object[] args)
        {
            // The inner exception is rethrown so that an assertion failing inside the app method
            // shows as itself.
            try { return typeof(App).GetMethod(name, Any).Invoke(app, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }
        public static T Field<T>(this App app, string name) { return (T)typeof(App).GetField(name, Any).GetValue(app); }
        public static List<Line> Tape(this App app) { return app.Field<List<Line>>("tape"); }
        public static string Display(this App app) { return app.Field<Label>("disp").Text; }
        public static string Status(this App app) { return app.Field<Label>("info").Text; }

        //  キーパッドのボタンを順に押す。
        public static void Press(this App app, params string[] keys)
        {
            // Buttons are matched by Tag, so exactly one button must carry each key.
            foreach (var k in keys) Controls(app).OfType<Button>().Single(b => (string)b.Tag == k).PerformClick();
        }
        //  キーボードから打つ：文字は OnKeyPress、ほかは ProcessCmdKey へ。
        public static void Type(this App app, string chars)
        {
            // Characters go through OnKeyPress one at a time.
            foreach (var c in chars) app.Call("OnKeyPress", new KeyPressEventArgs(c));
        }
        public static void Key(this App app, Keys k)
        {
            Activate(app);
            var m = new Message();
            // ProcessCmdKey must report the key as handled, or the test fails here.
            Assert.True((bool)app.Call("ProcessCmdKey", m, k));
        }
        public static void Menu(this App app, string text)
        {
            // Items walks nested drop-downs depth first, and the text must match exactly one item.
            Items(app.MainMenuStrip.Items).Single(i => i.Text == text).PerformClick();
        }
        static IEnumerable<ToolStripItem> Items(ToolStripItemCollection items)
        {
            foreach (ToolStripItem i in items)
            {
                yield return i;
                if (i is ToolStripMenuItem m) foreach (var x in Items(m.DropDownItems)) yield return x;
            }
        }

        //  ShowDialog の間に開いた窓を、ユーザーのように答える。
        public static void Answer(string title, Action<Form> act)
        {
            var t = new System.Windows.Forms.Timer { Interval = 100 };
            t.Tick += (s, e) =>
            {
                // Fires every 100 ms, including inside the dialog's modal loop, until a visible
                // form with the title appears. The timer is disposed before act, so it answers
                // only once.
                var f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == title && x.Visible);
                if (f == null) return;
                t.Dispose();
                act(f);
            };
            t.Start();
        }
        //  窓に出ている文（MessageBox は自分で描くので、その文も）。
        public static string Text(Form f)
        {
            // msgbox_text is read only if the form's type has that field.
            var box = f.GetType().GetField("msgbox_text", Any);
            return f.Text + (box != null ? box.GetValue(f) : "") + string.Join("", Controls(f).Select(c => c.Text));
        }
        public static void Ok(Form f, string button = "OK")
        {
            // Presses the first button with that caption.
            Controls(f).OfType<Button>().First(b => b.Text == button).PerformClick();
        }

        public static IEnumerable<Control> Controls(Control c)
        {
            foreach (Control x in c.Controls) { yield return x; foreach (var y in Controls(x)) yield return y; }
        }
    }
}
