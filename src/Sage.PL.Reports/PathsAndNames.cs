/*
 * Pairs a file path with a name.
 */
namespace Sage.PL.Reports
{
    public class PathsAndNames
    {
        public string Path { get; set; }
        public string Name { get; set; }
    }
}
