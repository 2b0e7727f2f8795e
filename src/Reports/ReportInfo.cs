namespace MelviZa.API.Reports;

/// <summary>
/// Describes a report (IReport.Info); the reports add what they need.
/// </summary>
public class ReportInfo
{
}
