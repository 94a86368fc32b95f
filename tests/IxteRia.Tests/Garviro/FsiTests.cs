/*
 * Drives one F# interactive session through FSI.start, execute, interrupt and stop, and reads its
 * text from the IO.Out and IO.Error queues. The test waits for the first prompt before sending
 * code. It interrupts an endless loop only after the loop has signalled that it started. It then
 * checks that the same session still evaluates and keeps its bindings, and that a restart clears
 * them.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;
using Garviro.IDE.Env;
using Garviro.Utilities;
using Xunit;

namespace IxteRia.Tests.Garviro
{
    public class FsiTests
    {
        /// <summary>
        /// Polls the queue every 100 ms and appends what Read returns, decoded as UTF-8, until the
        /// text holds expected or 60 seconds pass. The gathered text is returned either way, so
        /// callers must assert on it to notice a timeout.
        /// </summary>
        static string ReadUntil(QueueOutputStream stream, string expected)
        {
            var text = new StringBuilder();
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < 60000 && !text.ToString().Contains(expected))
            {
                text.Append(Encoding.UTF8.GetString(stream.Read()));
                Thread.Sleep(100);
            }
            return text.ToString();
        }

        [Fact]
        public void InterruptEndsALongEvaluationTheNextOneAnswersOnOutAndARestartStartsAfresh()
        {
            var args = new[] { "fsi.exe", "--noframework", "--nologo" };
            FSI.start(args);
            try
            {
                // The session reads input once its first prompt is out.
                ReadUntil(IO.Out, "> ");
                // The evaluation marks its start in the test's own application domain.
                FSI.execute("System.AppDomain.CurrentDomain.SetData(\"looping\", true)\nwhile true do System.Threading.Thread.Sleep 10");
                var watch = Stopwatch.StartNew();
                // Waits up to a minute for the flag the evaluation set through SetData, so the
                // interrupt arrives while the loop is running.
                while (System.AppDomain.CurrentDomain.GetData("looping") == null && watch.ElapsedMilliseconds < 60000)
                    Thread.Sleep(100);
                FSI.interrupt();
                Assert.Contains("- Interrupt", ReadUntil(IO.Error, "- Interrupt"));

                FSI.execute("let x = 40 + 2");
                // After the interrupt the session still answers, and it reports the new binding on
                // the output queue.
                Assert.Contains("val x : int = 42", ReadUntil(IO.Out, "val x : int = 42"));

                FSI.execute("printfn \"total is %d\" x");
                Assert.Contains("total is 42", ReadUntil(IO.Out, "total is 42"));

                // Code queued after a restart goes to the new session, which knows no x.
                FSI.start(args);
                FSI.execute("x");
                Assert.Contains("is not defined", ReadUntil(IO.Error, "is not defined"));
            }
            finally
            {
                // Runs even when an assertion fails. Interrupt ends any evaluation still running,
                // and stop then ends the session.
                FSI.interrupt();
                FSI.stop();
            }
        }
    }
}
