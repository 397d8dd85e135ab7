/*
 * Runs as a Windows service that holds one timed session record, keeps it in a pipe-separated text
 * file under the common application data folder, and moves it from ACTIVE to LOCKED once the
 * current UTC tick count reaches its end tick. A one-second timer and the start path both call
 * CheckExpiration, and a background thread answers one QUERY, CLEAR or START line per named-pipe
 * connection through HandleCommand. Every change to the record and every save happens under _gate,
 * so pipe commands and timer callbacks never interleave a change with a write. LoadRecord runs
 * before the timer and pipe thread start, so their first check sees the stored session.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Timers;

namespace KidGameTimer.Service
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new TimerService());
        }
    }

    public sealed class TimerService : ServiceBase
    {
        private const string PipeName = "KidGameTimerServicePipe";
        private System.Timers.Timer _timer;
        private Thread _pipeThread;
        /// <summary>
        /// Read by the pipe thread without a lock; volatile makes a stop request visible to it.
        /// </summary>
        private volatile bool _stopping;
        /// <summary>
        /// Guards _record and the writes to the data file.
        /// </summary>
        private readonly object _gate = new object();

        /// <summary>
        /// The six fields follow the order
        /// Status|StartTicks|EndTicks|DurationSeconds|LeadMinutes|IntervalMinutes, which is used
        /// both in the file and in QUERY replies; Status is NONE, ACTIVE or LOCKED in the shown
        /// code, though a loaded file may hold any text.
        /// </summary>
        private sealed class SessionRecord
        {
            public string Status;
            public long StartTicks;
            public long EndTicks;
            public int DurationSeconds;
            public int LeadMinutes;
            public int IntervalMinutes;
        }

        /// <summary>
        /// CLEAR and START replace this object whole; only CheckExpiration changes it in place.
        /// </summary>
        private SessionRecord _record;
        private string DataPath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    "KidGameTimer",
                    "service-session.txt");
            }
        }

        public TimerService()
        {
            ServiceName = "KidGameTimerService";
            CanStop = true;
            CanShutdown = true;
            AutoLog = true;
        }

        protected override void OnStart(string[] args)
        {
            _stopping = false;
            LoadRecord();
            // A 1000 ms repeating interval means expiry is noticed within about a second of
            // EndTicks.
            _timer = new System.Timers.Timer(1000);
            _timer.AutoReset = true;
            _timer.Elapsed += TimerElapsed;
            _timer.Start();
            _pipeThread = new Thread(PipeLoop);
            _pipeThread.IsBackground = true;
            _pipeThread.Name = "KidGameTimer IPC";
            _pipeThread.Start();
            // Checked at once so a session whose end passed while the service was down is locked
            // without waiting for the first tick.
            CheckExpiration();
            WriteEvent("KidGameTimer 后台计时服务已启动。");
        }

        protected override void OnStop()
        {
            // Set first so a pipe failure during shutdown is not logged; the pipe thread may still
            // be blocked waiting for a client, but as a background thread it does not keep the
            // process alive.
            _stopping = true;
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Dispose();
                _timer = null;
            }
            // SaveRecord takes the lock, so a pipe command running at the same moment cannot
            // change the record halfway through the write.
            SaveRecord();
            WriteEvent("KidGameTimer 后台计时服务已停止。若计时仍在进行，请家长检查服务是否被手动停止。");
        }

        protected override void OnShutdown()
        {
            // Reuses the stop path so the record is also flushed when the machine shuts down.
            OnStop();
            base.OnShutdown();
        }

        private void PipeLoop()
        {
            while (!_stopping)
            {
                try
                {
                    // Authenticated users may read and write the pipe and LocalSystem gets full
                    // control; the ACL is rebuilt for every new pipe instance.
                    PipeSecurity security = new PipeSecurity();
                    SecurityIdentifier users = new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null);
                    security.AddAccessRule(new PipeAccessRule(users, PipeAccessRights.ReadWrite, AccessControlType.Allow));
                    security.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        PipeAccessRights.FullControl,
                        AccessControlType.Allow));

                    // Only one instance exists at a time, because each pass creates one, serves
                    // one request, and disposes it before looping.
                    using (NamedPipeServerStream server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        4,
                        PipeTransmissionMode.Byte,
                        PipeOptions.None,
                        4096,
                        4096,
                        Environment.OSVersion.Platform == PlatformID.Win32NT ? security : null))
                    {
                        // Blocks with no timeout until a client connects.
                        server.WaitForConnection();
                        // Both wrappers leave the stream open so only the outer using closes it;
                        // the writer omits a BOM so the reply starts with the status text itself.
                        using (StreamReader reader = new StreamReader(server, Encoding.UTF8, false, 1024, true))
                        using (StreamWriter writer = new StreamWriter(server, new UTF8Encoding(false), 1024, true))
                        {
                            writer.AutoFlush = true;
                            // A client that disconnects without sending a line yields null, which
                            // HandleCommand answers with an error.
                            string command = reader.ReadLine();
                            string response = HandleCommand(command);
                            writer.WriteLine(response);
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (!_stopping)
                    {
                        WriteEvent("后台通信管道异常：" + ex.Message);
                    }
                    // The pause stops a failure that keeps repeating, such as pipe creation
                    // failing, from turning into a busy loop.
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// Takes one line and returns one line. For example, START|100|200|60|5|1 stores an ACTIVE
        /// record while the UTC tick count is below 200.
        /// </summary>
        private string HandleCommand(string command)
        {
            if (string.IsNullOrEmpty(command))
            {
                return "ERR|空命令";
            }

            // The command is non-empty here, so parts[0] always exists.
            string[] parts = command.Split('|');
            lock (_gate)
            {
                if (parts[0] == "QUERY")
                {
                    if (_record == null || string.IsNullOrEmpty(_record.Status) || _record.Status == "NONE")
                    {
                        return "NONE";
                    }
                    return _record.Status + "|" +
                        _record.StartTicks.ToString(CultureInfo.InvariantCulture) + "|" +
                        _record.EndTicks.ToString(CultureInfo.InvariantCulture) + "|" +
                        _record.DurationSeconds.ToString(CultureInfo.InvariantCulture) + "|" +
                        _record.LeadMinutes.ToString(CultureInfo.InvariantCulture) + "|" +
                        _record.IntervalMinutes.ToString(CultureInfo.InvariantCulture);
                }

                if (parts[0] == "CLEAR")
                {
                    // Clearing keeps a record object with Status NONE and zero numbers rather than
                    // null, and persists it as NONE|0|0|0|0|0.
                    _record = new SessionRecord { Status = "NONE" };
                    PersistRecord();
                    return "OK";
                }

                // A START without exactly six fields falls through to the unknown-command reply.
                if (parts[0] == "START" && parts.Length == 6)
                {
                    long start;
                    long end;
                    int duration;
                    int lead;
                    int interval;
                    // The only cross-field rule is end greater than start; duration, lead and
                    // interval are stored as given.
                    if (!long.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out start) ||
                        !long.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out end) ||
                        !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out duration) ||
                        !int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out lead) ||
                        !int.TryParse(parts[5], NumberStyles.Integer, CultureInfo.InvariantCulture, out interval) ||
                        end <= start)
                    {
                        return "ERR|计时参数无效";
                    }

                    // Ticks are compared with DateTime.UtcNow.Ticks, so clients must send UTC
                    // ticks. An end already in the past is stored straight as LOCKED, and no
                    // expiry event is written for it.
                    _record = new SessionRecord
                    {
                        Status = DateTime.UtcNow.Ticks >= end ? "LOCKED" : "ACTIVE",
                        StartTicks = start,
                        EndTicks = end,
                        DurationSeconds = duration,
                        LeadMinutes = lead,
                        IntervalMinutes = interval
                    };
                    PersistRecord();
                    return "OK";
                }

                return "ERR|未知命令";
            }
        }

        private void TimerElapsed(object sender, ElapsedEventArgs e)
        {
            CheckExpiration();
        }

        /// <summary>
        /// Only an ACTIVE record is changed, and LOCKED stays until a CLEAR or a new START. The
        /// lock also serialises Elapsed callbacks, which can overlap on pool threads.
        /// </summary>
        private void CheckExpiration()
        {
            lock (_gate)
            {
                if (_record != null && _record.Status == "ACTIVE" &&
                    DateTime.UtcNow.Ticks >= _record.EndTicks)
                {
                    _record.Status = "LOCKED";
                    PersistRecord();
                    WriteEvent("计时已到期。请在 KidGameTimer 主程序中完成家长密码解锁。");
                }
            }
        }

        private void LoadRecord()
        {
            try
            {
                if (!File.Exists(DataPath))
                {
                    _record = new SessionRecord { Status = "NONE" };
                    return;
                }

                // Trim drops a trailing newline. Any number that fails to parse throws into the
                // catch below, which resets to NONE. Status is kept as whatever text the file
                // holds.
                string[] parts = File.ReadAllText(DataPath, Encoding.UTF8).Trim().Split('|');
                if (parts.Length == 6)
                {
                    _record = new SessionRecord
                    {
                        Status = parts[0],
                        StartTicks = long.Parse(parts[1], CultureInfo.InvariantCulture),
                        EndTicks = long.Parse(parts[2], CultureInfo.InvariantCulture),
                        DurationSeconds = int.Parse(parts[3], CultureInfo.InvariantCulture),
                        LeadMinutes = int.Parse(parts[4], CultureInfo.InvariantCulture),
                        IntervalMinutes = int.Parse(parts[5], CultureInfo.InvariantCulture)
                    };
                }
                else
                {
                    _record = new SessionRecord { Status = "NONE" };
                }
            }
            catch
            {
                _record = new SessionRecord { Status = "NONE" };
                WriteEvent("无法读取后台计时记录；请家长检查数据文件。");
            }
        }

        private void SaveRecord()
        {
            lock (_gate)
            {
                PersistRecord();
            }
        }

        /// <summary>
        /// Callers hold _gate. Writing to a sibling .tmp file and then replacing or moving it
        /// leaves the data file with either its old or its new full contents. Any failure is only
        /// logged, so the in-memory record stays changed even if the file was not.
        /// </summary>
        private void PersistRecord()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(DataPath));
                string data = _record == null ? "NONE|0|0|0|0|0" :
                    _record.Status + "|" +
                    _record.StartTicks.ToString(CultureInfo.InvariantCulture) + "|" +
                    _record.EndTicks.ToString(CultureInfo.InvariantCulture) + "|" +
                    _record.DurationSeconds.ToString(CultureInfo.InvariantCulture) + "|" +
                    _record.LeadMinutes.ToString(CultureInfo.InvariantCulture) + "|" +
                    _record.IntervalMinutes.ToString(CultureInfo.InvariantCulture);
                string tempPath = DataPath + ".tmp";
                File.WriteAllText(tempPath, data, new UTF8Encoding(false));
                if (File.Exists(DataPath))
                {
                    File.Replace(tempPath, DataPath, null);
                }
                else
                {
                    File.Move(tempPath, DataPath);
                }
            }
            catch (Exception ex)
            {
                WriteEvent("无法保存后台计时记录：" + ex.Message);
            }
        }

        /// <summary>
        /// Creates the event source on first use. Every entry is written as a Warning, and all
        /// logging errors are swallowed so a logging problem never stops the service.
        /// </summary>
        private void WriteEvent(string message)
        {
            try
            {
                if (!EventLog.SourceExists("KidGameTimerService"))
                {
                    EventLog.CreateEventSource("KidGameTimerService", "Application");
                }
                EventLog.WriteEntry("KidGameTimerService", message, EventLogEntryType.Warning);
            }
            catch
            {
            }
        }
    }
}
