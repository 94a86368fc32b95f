using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace IxteRia.Tests
{
    /// <summary>Runs code that may show modal message boxes, closing each one as it appears.</summary>
    static class Boxes
    {
        /// <summary>
        /// Runs the action on this thread; a timer ticking in its message loops calls tick and
        /// closes every message box, whose "caption: text" it returns. The timer does not tick
        /// again while tick runs, so tick posts (BeginInvoke) what would open a box.
        /// </summary>
        public static List<string> Closing(Action action, Action tick = null)
        {
            var seen = new List<string>();
            using (var timer = new Timer { Interval = 50 })
            {
                timer.Tick += (s, e) =>
                {
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                    {
                        seen.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box));
                        box.Close();
                    }
                    tick?.Invoke();
                };
                timer.Start();
                action();
            }
            return seen;
        }

        /// <summary>Points the per-user local application data folder at a fresh temporary one.</summary>
        public static string FreshLocalAppData()
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "ixteria-tests-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }
    }
}
