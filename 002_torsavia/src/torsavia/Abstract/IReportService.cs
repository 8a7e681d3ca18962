/*
 * Sends a report from one parameter string, or a search key.
 */
namespace torsavia.Abstract
{
    public interface IReportService
    {
        void Report(string param);
        void ReportSearch(string customSearchKey);
    }
}
