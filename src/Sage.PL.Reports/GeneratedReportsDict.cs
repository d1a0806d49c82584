/*
 * Has no members; DocViewer uses it as the value type of TabbedViewerReportsDictionary.
 */
namespace Sage.PL.Reports
{
    public class GeneratedReportsDict
    {
    }
}
