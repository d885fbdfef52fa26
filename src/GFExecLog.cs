/*
 * Appends diagnostic lines to a per-day file in an exe_log folder beside the entry assembly, and
 * does nothing until Enabled is set. Each line holds the process id, a running sequence number,
 * the time of day and the formatted message; the lock keeps lines and numbers ordered among
 * threads of one process. Every error, including a bad format string, is ignored, so logging never
 * fails the caller.
 */
using System;

namespace torvaBex
{
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;

    static public class GFExecLog
    {
        static private readonly object _locker = new object();

        static private bool _enabled = false;
        static public bool Enabled
        {
            get { return _enabled; }
            set
            {
                _enabled = value;
                // Re-enabling restarts the sequence number at 1.
                _idx = 1;
            }
        }

        static private string _processID = null;
        static public string ProcessID
        {
            get
            {
                if (_processID == null)
                {
                    _processID = Process.GetCurrentProcess().Id.ToString();
                    // Short ids are padded with spaces to six characters, e.g. "4321" becomes
                    // "4321  "; longer ids stay as they are.
                    if (_processID.Length < 6)
                        _processID = _processID.PadRight(6).Substring(0, 6);
                }
                return _processID;
            }
        }

        static private int _idx = 1;

        static private string _logRoot = null;
        static private string GetLogFilePath()
        {
            if (_logRoot == null)
            {
                _logRoot = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "exe_log");
                if (!Directory.Exists(_logRoot))
                    Directory.CreateDirectory(_logRoot);
            }

            // The date is taken on each write, so lines written after midnight go to a new file.
            return Path.Combine(_logRoot, string.Format("{0}.log", DateTime.Now.ToString("yyyyMMdd")));
        }

        static public void WriteLog(string description, params object[] args)
        {
            if (!Enabled) return;
            try
            {
                string desc = string.Format(description, args);
                lock (_locker)
                {
                    // D8 already yields eight digits, e.g. 12 gives "00000012", so the width of 5
                    // never pads.
                    string line = string.Format("{0} | {1,5} | {2} | {3}", ProcessID, (_idx++).ToString("D8"), DateTime.Now.ToString("HH:mm:ss:fff"), desc);
                    using (StreamWriter sw = File.AppendText(GetLogFilePath()))
                    {
                        sw.WriteLine(line);
                    }
                }
            }
            catch (Exception) { }
        }
    }
}
