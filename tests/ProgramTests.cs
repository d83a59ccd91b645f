/*
 * Runs the sample programs end to end. ProgramRun starts a built executable under mono, for
 * clients wrapped in script so they get a terminal, and gathers stdout and stderr lines into one
 * locked buffer that tests search while the process runs. Each test starts the service, waits for
 * text showing it is ready, runs the client, drives it with keystrokes, ends both, and then counts
 * lines the service printed. Dispose kills a process that is still running, so a failed assertion
 * does not leave it alive.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace WcfContrib.Tests
{
    /// <summary>One of the programs as built, started with Mono; a client runs in a terminal (script).</summary>
    sealed class ProgramRun : IDisposable
    {
        static readonly DirectoryInfo TestDirectory = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);

        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        /// <param name="assembly">The program's assembly, which is also the name of its folder.</param>
        public ProgramRun(string assembly, bool terminal = false)
        {
            // tests/bin/{Configuration}/net48 -> {assembly}/bin/{Configuration}/net48
            var exe = Path.Combine(TestDirectory.Parent.Parent.Parent.Parent.FullName, assembly, "bin", TestDirectory.Parent.Name, "net48", assembly + ".exe");
            // script -qfec runs the command quietly in a pseudo-terminal, flushing output and
            // returning the child's exit code, and /dev/null discards its transcript.
            var start = terminal ? new ProcessStartInfo("script", "-qfec \"mono " + exe + "\" /dev/null") : new ProcessStartInfo("mono", exe);
            start.UseShellExecute = false;
            start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
            start.EnvironmentVariables["TERM"] = "xterm";
            process = new Process { StartInfo = start };
            process.OutputDataReceived += Collect;
            process.ErrorDataReceived += Collect;
            process.Start();
            // Reading begins only after Start, with the handlers attached before it so no line is
            // missed.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        void Collect(object sender, DataReceivedEventArgs e)
        {
            // Null Data marks the end of a stream and is not recorded.
            if (e.Data != null) lock (output) output.AppendLine(e.Data);
        }

        public string Output { get { lock (output) return output.ToString(); } }

        public int Count(string text)
        {
            var all = Output;
            var count = 0;
            // Each search resumes after the previous match, so matches do not overlap: "aa" in
            // "aaa" counts once.
            for (var i = all.IndexOf(text, StringComparison.Ordinal); i >= 0; i = all.IndexOf(text, i + text.Length, StringComparison.Ordinal)) count++;
            return count;
        }

        /// <summary>
        /// Polls every 100 ms for up to 60 seconds; the timeout message includes the whole output
        /// to show what was printed instead.
        /// </summary>
        public void WaitFor(string text, int count = 1)
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (Count(text) < count)
            {
                if (DateTime.UtcNow > until) throw new TimeoutException(string.Format("'{0}' x{1} not seen in:\n{2}", text, count, Output));
                Thread.Sleep(100);
            }
        }

        public void Send(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        /// <summary>
        /// Waits up to 20 seconds and returns false rather than throwing if the program has not
        /// exited.
        /// </summary>
        public bool Ended() { return process.WaitForExit(20000); }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
        }
    }

    public class ProgramTests
    {
        [Fact]
        public void ShowcasePairAnswersRepeatsFromTheOutputCache()
        {
            using (var service = new ProgramRun("Showcase.Service"))
            {
                service.WaitFor("Service is up");
                using (var client = new ProgramRun("Showcase.Client", terminal: true))
                {
                    client.WaitFor("Press any key");
                    client.Send("ab");
                    client.WaitFor("Result: Foo Id: 0", 2);
                    // Of the three requests from a, b and c only two reach the service, as checked
                    // at the end, so one of a and b is answered from the cache; the wait lets that
                    // result lapse so c gets a new one.
                    Thread.Sleep(3500);
                    client.Send("c");
                    client.WaitFor("Result: Foo Id: 1");
                    // Carriage return ends the client; the service below ends on a newline.
                    client.Send("\r");
                    Assert.True(client.Ended());
                }
                service.Send("\n");
                Assert.True(service.Ended());
                Assert.Equal(2, service.Count("Service: GetFoo()"));
            }
        }

        [Fact]
        public void WcfContribShowcasePairCallsDoAndReportsServiceErrors()
        {
            using (var service = new ProgramRun("WcfContrib.Showcase.Service"))
            {
                service.WaitFor("http://localhost:2052/MyService/");
                using (var client = new ProgramRun("WcfContrib.Showcase.Client", terminal: true))
                {
                    client.WaitFor("Press any key");
                    client.Send("a");
                    client.WaitFor("Service was called successfully");
                    client.Send("b");
                    client.WaitFor("Service was called successfully", 2);
                    client.Send("\r");
                    Assert.True(client.Ended());
                    Assert.Equal(1, client.Count("MaxRcvdMsgSizeExtensionAttribute.ChannelFactoryCreated()"));
                }

                // A raw SOAP POST with an action the service lacks; its error response makes
                // GetResponse throw WebException, and the service reports the
                // ActionNotSupportedException in its output.
                var request = (HttpWebRequest)WebRequest.Create("http://localhost:2052/MyService/");
                request.Method = "POST";
                request.ContentType = "text/xml; charset=utf-8";
                request.Headers["SOAPAction"] = "\"urn:unknown\"";
                var body = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><Unknown/></s:Body></s:Envelope>");
                using (var stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                Assert.Throws<WebException>(() => request.GetResponse().Dispose());
                service.WaitFor("Error occured! (System.ServiceModel.ActionNotSupportedException)");

                service.Send("\n");
                Assert.True(service.Ended());
                // Two Do calls, one for each of the keys a and b.
                Assert.Equal(2, service.Count("Service: Do()"));
            }
        }

        [Fact]
        public void TestPairMakesAsyncCallsOnOneSession()
        {
            using (var service = new ProgramRun("WcfContrib.Test.Services"))
            {
                service.WaitFor("Service is up");
                service.WaitFor("Endpoint: Address - urn:");
                using (var client = new ProgramRun("WcfContrib.Test.Client", terminal: true))
                {
                    client.WaitFor("Press any key");
                    client.Send("a");
                    client.WaitFor("Service was called successfully");
                    client.WaitFor("OnOperationComplete: Contracts.Foo", 3);
                    client.WaitFor("OnOperationComplete: Result is null", 2);
                    client.Send("\r");
                    Assert.True(client.Ended());
                    // One factory and one channel creation show that all the asynchronous calls
                    // shared a single channel.
                    Assert.Equal(1, client.Count("MyChannelInitExtension.ChannelFactoryCreated"));
                    Assert.Equal(1, client.Count("MyChannelInitExtension.ChannelCreated"));
                }
                service.Send("\n");
                Assert.True(service.Ended());
                var output = service.Output;
                Assert.Contains("Service: GetFoo1()", output);
                Assert.Contains("Service: GetFoo2(int)", output);
                var first = output.IndexOf("Has session item: False", StringComparison.Ordinal);
                // first must be found and lie at or before the first True line, so a missing True
                // line (IndexOf gives -1) also fails the range.
                Assert.InRange(first, 0, output.IndexOf("Has session item: True", StringComparison.Ordinal));
            }
        }
    }
}
