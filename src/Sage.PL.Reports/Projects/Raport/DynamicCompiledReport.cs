/*
 * Process-wide holder for the last compiled report and its data source instance, which
 * OpenReportCommandHandler sets and any code can read.
 */
namespace Sage.PL.Reports
{
    public static class DynamicCompiledReport
    {
        private static XtraReportSymfonia compiledReport;
        private static object compiledDataSource;

        public static XtraReportSymfonia CompiledReport
        {
            get { return compiledReport; }
            set { compiledReport = value; }
        }

        public static object CompiledDataSource
        {
            get { return compiledDataSource; }
            set { compiledDataSource = value; }
        }


    }
}
