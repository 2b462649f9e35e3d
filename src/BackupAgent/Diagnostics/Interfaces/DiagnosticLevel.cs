namespace BackupAgent.Diagnostics.Interfaces
{
    /// <summary>
    /// Level of a report to the DiagnosticsService.
    /// </summary>
    public enum DiagnosticLevel
    {
        WARN
    }
}
