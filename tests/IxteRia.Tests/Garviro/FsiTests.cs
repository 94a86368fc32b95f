using System;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Garviro.IDE.Env;
using Xunit;

namespace IxteRia.Tests.Garviro
{
    public class FsiTests
    {
        static string ReadOutUntil(string expected, int milliseconds)
        {
            var text = new StringBuilder();
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds && !text.ToString().Contains(expected))
            {
                text.Append(Encoding.UTF8.GetString(IO.Out.Read()));
                Thread.Sleep(100);
            }
            return text.ToString();
        }

        [Fact]
        public void ExecuteGivesTheValueOnOut()
        {
            FSI.start(new[] { "fsi.exe", "--nologo" });
            try
            {
                FSI.execute("let x = 40 + 2");
                Assert.Contains("val x : int = 42", ReadOutUntil("val x : int = 42", 60000));
            }
            finally
            {
                FSI.stop();
            }
        }
    }
}
