// Stand-in for System.Printing, which is Windows-only: the members PosSendOrder calls, handing on
// to CUPS's command-line tools (lpstat, cupsdisable, cupsenable).
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace System.Printing
{
    public enum PrintSystemDesiredAccess
    {
        AdministratePrinter
    }

    /// <summary>
    /// CUPS is reached through its tools, so a server or queue holds nothing to release.
    /// </summary>
    public class PrintServer : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class LocalPrintServer : PrintServer
    {
    }

    public class PrintQueue : IDisposable
    {
        private readonly string _name;

        public PrintQueue(PrintServer server, string name, PrintSystemDesiredAccess access)
        {
            _name = name;
        }

        public void Pause() => Cups.Run("cupsdisable", _name);

        public void Resume() => Cups.Run("cupsenable", _name);

        public void Refresh()
        {
        }

        public void Dispose()
        {
        }

        public PrintJobInfoCollection GetPrintJobInfoCollection() =>
            new PrintJobInfoCollection(Cups.JobIds(_name, "not-completed").Select(id => new PrintSystemJobInfo(_name, id)));
    }

    public class PrintJobInfoCollection : List<PrintSystemJobInfo>
    {
        public PrintJobInfoCollection(IEnumerable<PrintSystemJobInfo> jobs) : base(jobs)
        {
        }
    }

    public class PrintSystemJobInfo
    {
        private readonly string _queue;
        private readonly string _id;

        public PrintSystemJobInfo(string queue, string id)
        {
            _queue = queue;
            _id = id;
        }

        public bool IsCompleted { get; private set; }
        public bool IsPrinted { get; private set; }
        public bool IsDeleted { get; private set; }

        /// <summary>
        /// A job that CUPS no longer holds as pending is completed; printed when CUPS lists it as
        /// completed, deleted when CUPS has no record of it at all.
        /// </summary>
        public void Refresh()
        {
            IsCompleted = !Cups.JobIds(_queue, "not-completed").Contains(_id);
            IsPrinted = IsCompleted && Cups.JobIds(_queue, "completed").Contains(_id);
            IsDeleted = IsCompleted && !IsPrinted;
        }
    }

    internal static class Cups
    {
        public static string Run(string tool, params string[] args)
        {
            var info = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using var process = Process.Start(info);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        /// <summary>
        /// The ids of a queue's jobs in the given state ("not-completed" or "completed"); lpstat
        /// names each "QUEUE-ID" at the start of a line.
        /// </summary>
        public static List<string> JobIds(string queue, string which) =>
            Run("lpstat", "-W", which, "-o", queue)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(' ')[0])
                .Where(job => job.StartsWith(queue + "-"))
                .ToList();
    }
}
