/*
 * Holds process-wide static values: a path, a GUID string and one list that is created once and
 * never replaced.
 */
using System.Collections.Generic;

namespace Sage.PL.Reports
{
    public static class RepxTemp
    {
        public static string Path { get; set; }
        public static string Guid { get; set; }
        public static List<string> AllTemps { get; } = new List<string>();
    }
}
