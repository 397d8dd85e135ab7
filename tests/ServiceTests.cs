/*
 * Runs the built service as a real process under mono-service and checks it from outside, through
 * its named pipe, its event log and its record file. Each test creates a RunningService, which
 * starts the process and waits for the start event before returning, so Send can be called at
 * once. Tests may call Stop and Start again on the same instance. Dispose stops the process only
 * if it is still running. Because every test uses the same pipe name and the same record path, the
 * tests must run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Every test runs the one service, with its one pipe and one record file.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace KidGameTimer.Service.Tests
{
    // The built service under mono-service, started and stopped as the README does, and a client of its pipe.
    public sealed class RunningService : IDisposable
    {
        /// <summary>
        /// A fixed system path that every test and every restart shares. Tests delete, read and
        /// overwrite this file directly.
        /// </summary>
        public const string RecordPath = "/usr/share/KidGameTimer/service-session.txt";
        /// <summary>
        /// Resolved four folders up from the test output folder.
        /// </summary>
        private static readonly string ExePath = Path.GetFullPath(Path.Combine(
            AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/KidGameTimer.Service.exe"));
        /// <summary>
        /// A new temporary folder for each instance, so event counts only see this run's events.
        /// </summary>
        private readonly string _eventFolder = Directory.CreateTempSubdirectory("kgt-events").FullName;
        private Process _process;
        /// <summary>
        /// Old start events stay in the folder. The second Start therefore waits for two start
        /// events, not one.
        /// </summary>
        private int _starts;

        public RunningService()
        {
            try
            {
                Start();
            }
            catch
            {
                // The using statement never receives an object whose constructor threw, so a
                // started process has to be stopped here.
                Dispose();
                throw;
            }
        }

        public void Start()
        {
            ProcessStartInfo info = new ProcessStartInfo(
                "mono-service", "--no-daemon -l:" + _eventFolder + ".lock " + ExePath);
            // Mono's local event log writes its entries as files under this folder.
            info.Environment["MONO_EVENTLOG_TYPE"] = "local:" + _eventFolder;
            _process = Process.Start(info);
            WaitForEvent("后台计时服务已启动", ++_starts);
        }

        public void Stop()
        {
            // Plain kill sends SIGTERM. The service then has up to 10 seconds to exit.
            Process.Start("kill", _process.Id.ToString()).WaitForExit();
            Assert.True(_process.WaitForExit(10000), "the service did not stop");
        }

        public void Dispose()
        {
            // Skipped when a test already called Stop, so the process is not stopped twice.
            if (!_process.HasExited)
            {
                Stop();
            }
        }

        public void WaitForEvent(string text, int times = 1)
        {
            // Polls up to 100 times at 100 ms, about 10 seconds, then asserts one last time.
            for (int i = 0; i < 100 && CountEvents(text) < times; i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(CountEvents(text) >= times, "not in the event log: " + text);
        }

        private int CountEvents(string text)
        {
            // Splitting on the text yields one more part than there are matches. For example, two
            // matches give three parts, which counts as 2.
            return Directory.EnumerateFiles(_eventFolder, "*", SearchOption.AllDirectories)
                .Sum(file => File.ReadAllText(file).Split(text).Length - 1);
        }

        // One command a connection; a client dropped before its answer connects again after a short pause.
        public string Send(string command)
        {
            // Up to 10 attempts, with a 200 ms pause after each one that fails.
            for (int attempt = 0; attempt < 10; attempt++, Thread.Sleep(200))
            {
                try
                {
                    using NamedPipeClientStream pipe = new NamedPipeClientStream(".", "KidGameTimerServicePipe", PipeDirection.InOut);
                    pipe.Connect(1000);
                    // Writes UTF-8 without a byte order mark. The writer is not disposed, so the
                    // pipe stays open for the answer.
                    new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true }.WriteLine(command);
                    Task<string> answer = new StreamReader(pipe, Encoding.UTF8).ReadLineAsync();
                    // A null line means the service closed the pipe without answering. Both this
                    // and a timeout lead to another attempt.
                    if (answer.Wait(3000) && answer.Result != null)
                    {
                        return answer.Result;
                    }
                }
                catch (Exception)
                {
                }
            }
            throw new TimeoutException("no answer to " + command);
        }
    }

    public class ServiceTests
    {
        private static long Ticks(int secondsFromNow)
        {
            return DateTime.UtcNow.AddSeconds(secondsFromNow).Ticks;
        }

        [Fact]
        public void StartsAndStopsSavingTheRecord()
        {
            if (File.Exists(RunningService.RecordPath))
            {
                File.Delete(RunningService.RecordPath);
            }
            using RunningService service = new RunningService();
            service.Stop();
            service.WaitForEvent("后台计时服务已停止");
            // When the service stops with no session, the record holds NONE followed by five
            // zeros.
            Assert.Equal("NONE|0|0|0|0|0", File.ReadAllText(RunningService.RecordPath));
        }

        [Fact]
        public void StartQueryAndClear()
        {
            using RunningService service = new RunningService();
            string session = Ticks(0) + "|" + Ticks(600) + "|600|5|1";
            Assert.Equal("OK", service.Send("START|" + session));
            Assert.Equal("ACTIVE|" + session, service.Send("QUERY"));
            // This replaces the first session with one whose end was one second ago, so the query
            // reports LOCKED.
            Assert.Equal("OK", service.Send("START|" + Ticks(-600) + "|" + Ticks(-1) + "|599|5|1"));
            Assert.StartsWith("LOCKED|", service.Send("QUERY"));
            Assert.Equal("OK", service.Send("CLEAR"));
            Assert.Equal("NONE", service.Send("QUERY"));
        }

        [Fact]
        public void ActiveSessionLocksWhenItsEndPasses()
        {
            using RunningService service = new RunningService();
            // The session ends in 2 seconds, well inside the 10-second event wait.
            Assert.Equal("OK", service.Send("START|" + Ticks(0) + "|" + Ticks(2) + "|2|0|0"));
            Assert.StartsWith("ACTIVE|", service.Send("QUERY"));
            service.WaitForEvent("计时已到期");
            Assert.StartsWith("LOCKED|", service.Send("QUERY"));
            Assert.StartsWith("LOCKED|", File.ReadAllText(RunningService.RecordPath));
        }

        [Fact]
        public void RecordIsReadAgainAtTheNextStart()
        {
            using RunningService service = new RunningService();
            string session = Ticks(0) + "|" + Ticks(600) + "|600|5|1";
            Assert.Equal("OK", service.Send("START|" + session));
            service.Stop();
            // The service reads the saved ACTIVE session again at start-up.
            service.Start();
            Assert.Equal("ACTIVE|" + session, service.Send("QUERY"));
            service.Stop();
            // The tick field cannot be parsed, so at the next start the service drops the record
            // and logs that it could not read it.
            File.WriteAllText(RunningService.RecordPath, "ACTIVE|x|0|0|0|0");
            service.Start();
            Assert.Equal("NONE", service.Send("QUERY"));
            service.WaitForEvent("无法读取后台计时记录");
        }

        [Fact]
        public void BadCommandsAreRefused()
        {
            using RunningService service = new RunningService();
            Assert.Equal("ERR|空命令", service.Send(""));
            Assert.Equal("ERR|未知命令", service.Send("PAUSE"));
            Assert.Equal("ERR|计时参数无效", service.Send("START|x|2|3|4|5"));
            // A start equal to the end is refused with the same error as a non-numeric field.
            Assert.Equal("ERR|计时参数无效", service.Send("START|5|5|0|0|0"));
        }
    }
}
