/*
 * Process-wide static holder for a single path, shared by every caller.
 */
namespace Sage.PL.Reports
{
    public static class ReportOpeningLocation
    {
        private static string path;

        public static string Path { get => path; set => path = value; }
    }
}
