namespace MelviZa.API.Reports
{
    /// <summary>
    /// Define a report contract
    /// </summary>
    public interface IReport
    {
        /// <summary>
        /// Report information
        /// </summary>
        ReportInfo Info { get; set; }

    }

}
