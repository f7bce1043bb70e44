/*
 * Records the start time so uptime can be read later, writes timestamped lines to a supplied log
 * writer, and holds a list of channel names that drops duplicates.
 */
using System;
using Brarelor.IRC;
using System.IO;

namespace Brarelor.Cowbell {
    public class CowbellInfo {
        private DateTime StartTime;
        public TimeSpan Uptime {
            get {
                // Computed from the local clock on every read, so a clock change shifts the
                // result.
                return DateTime.Now - StartTime;
            }
        }
        private StreamWriter Logfile;
        private bool Debug = false;
        public DistinctList Channels = new DistinctList();

        public CowbellInfo(StreamWriter logfile, bool DebugMode) {
            StartTime = DateTime.Now;
            Logfile = logfile;
            this.Debug = DebugMode;
        }
        public void Log(string s) {
            Logfile.WriteLine("[" + DateTime.Now + "] " + s);
        }
    }
}
