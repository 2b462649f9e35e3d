using System;
using System.Diagnostics;

namespace BackupAgent.Diagnostics.Interfaces
{
    /// <summary>
    /// The one diagnostics service of the process. Each report is written as one line through
    /// System.Diagnostics.Trace, holding the level, the args and the messages.
    /// </summary>
    public class DiagnosticsService
    {
        private static readonly DiagnosticsService instance = new DiagnosticsService();

        private DiagnosticsService()
        {
        }

        public static DiagnosticsService Instance
        {
            get { return instance; }
        }

        public static DiagnosticsService GetDiagnosticsService()
        {
            return instance;
        }

        public void ReportDiagnosticInformation(DiagnosticLevel level, object[] args, params string[] messages)
        {
            // Messages such as a stack trace hold line breaks; they are flattened so the report
            // stays one line.
            string line = string.Format("{0} [{1}] {2}", level, string.Join(", ", args), string.Join(" | ", messages));
            Trace.WriteLine(line.Replace(Environment.NewLine, " "));
        }
    }
}
