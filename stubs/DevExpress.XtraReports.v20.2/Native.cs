// Stand-in for DevExpress 20.2 native helpers (compiler references and the assembly cache of XtraReports' script compiler),
// and placeholders for the namespaces that the project's files and its compiled report code import.
using System.Collections.Generic;
using System.Reflection;
using DevExpress.XtraReports.UI;

namespace DevExpress.XtraReports.Native
{
    public static class CompilerReferences
    {
        /// <summary>The report engine's assemblies, which a report's scripts are compiled against.</summary>
        public static readonly string[] XtraReportsRefs = { typeof(XtraReport).Assembly.Location };

        public static string[] GetFrameworkRefs() => new[] { "System.dll", "System.Data.dll", "System.Drawing.dll", "System.Windows.Forms.dll", "System.Xml.dll" };
    }

    public class ReferenceCollection : List<string>
    {
    }
}

namespace DevExpress.Data.Utils
{
    public static class AssemblyCache
    {
#pragma warning disable CS0618
        public static Assembly LoadWithPartialName(string partialName) => Assembly.LoadWithPartialName(partialName);
#pragma warning restore CS0618
    }
}

namespace DevExpress.Utils.Design
{
    /// <summary>Placeholder: the project imports this namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace DevExpress.Utils.Serializing
{
    /// <summary>Placeholder: the project imports this namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace DevExpress.XtraReports.Design.Commands
{
    /// <summary>Placeholder: the project imports this namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace DevExpress.XtraReports.Native.Data
{
    /// <summary>Placeholder: the project imports this namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace DevExpress.XtraReports.Parameters
{
    /// <summary>Placeholder: the project imports this namespace.</summary>
    public static class NamespacePlaceholder { }
}

namespace DevExpress.Spreadsheet
{
    /// <summary>Placeholder: ReportCompiler adds "using DevExpress.Spreadsheet;" to the report code it compiles.</summary>
    public static class NamespacePlaceholder { }
}
