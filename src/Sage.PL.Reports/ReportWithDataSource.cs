/*
 * Loads a .repx layout and rebuilds a compilable C# class from it to find the report's data source
 * type. Control-field declarations and initializers are pulled from the raw file text with regular
 * expressions. They are merged with the report's script source, stripped of its using directives,
 * and compiled in memory with CodeDom against framework and DevExpress assemblies. The first
 * compiled type whose first attribute is a DataSourceDefinition with a Type argument supplies the
 * element type of an empty list, which becomes the data source. Compile errors are shown in a
 * message box, and an empty report is returned instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DevExpress.XtraReports.UI;
using System.Xml.Linq;
using System.Reflection;

namespace Sage.PL.Reports
{
    public class ReportWithDataSource
    {
        /// <summary>
        /// repxPath is combined with the folder of the executing assembly; an absolute repxPath
        /// replaces that folder, as Path.Combine does.
        /// </summary>
        public XtraReportSymfonia GetReport(string repxPath)
        {
            //tagi raportu
            List<string> tagi = new List<string>();

            //sciezka repxDesigner
            string designerPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), repxPath);

            //Dodaj przykładowy tag
            tagi.Add("Stopka testowa firmy Sage Polska");
            XtraReportSymfonia reportZCodeBehind = new XtraReportSymfonia();
            reportZCodeBehind.LoadLayout(designerPath);
            // The Tag is a list of strings holding one sample footer entry.
            reportZCodeBehind.Tag = tagi;

            string repxFile = string.Empty;

            // The same file is read again as plain text. On failure the error is shown and
            // repxFile stays empty, so no fields are found below.
            try
            {
                using (StreamReader sr = new StreamReader(designerPath))
                {
                    repxFile = sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {

                System.Windows.Forms.MessageBox.Show(ex.Message);
            }

            
            List<string> fieldDeclarations = new List<string>();
            List<string> fieldInitializers = new List<string>();
            // Non-greedy patterns, with Singleline letting the dot cross lines. A declaration such
            // as private DevExpress.XtraReports.UI.XRLabel label1; ends at the first semicolon. In
            // the initializer pattern the parentheses form an empty group, so the match runs from
            // " = new" to the first semicolon.
            string fieldDeclarationPattern = "private DevExpress.XtraReports.UI.*?;";
            string fieldInitializerPattern = " = new DevExpress.XtraReports.UI.*?();";

            System.Text.RegularExpressions.MatchCollection fieldDeclarationMatches =
            System.Text.RegularExpressions.Regex.Matches(repxFile, fieldDeclarationPattern,
            System.Text.RegularExpressions.RegexOptions.Singleline);

            System.Text.RegularExpressions.MatchCollection fieldInitializerMatches =
            System.Text.RegularExpressions.Regex.Matches(repxFile, fieldInitializerPattern,
            System.Text.RegularExpressions.RegexOptions.Singleline);
            foreach (var item in fieldDeclarationMatches)
            {
                fieldDeclarations.Add(item.ToString());
            }
            foreach (var item in fieldInitializerMatches)
            {
                fieldInitializers.Add(item.ToString());
            }
            // Declarations are sorted alphabetically, so the generated field order does not follow
            // the file.
            fieldDeclarations.Sort();

            var sb = new System.Text.StringBuilder();

            for (int i = 0; i < fieldDeclarations.Count; i++)
            {
                // The type is the second space-separated token; for private
                // DevExpress.XtraReports.UI.XRLabel label1; that is
                // DevExpress.XtraReports.UI.XRLabel. The trailing semicolon is trimmed and the
                // first initializer starting with " = new <type>(" is appended, giving private
                // DevExpress.XtraReports.UI.XRLabel label1 = new
                // DevExpress.XtraReports.UI.XRLabel();. With no match, a plain semicolon is
                // restored.
                string type = fieldDeclarations[i].Split(' ')[1];
                sb.Append(fieldDeclarations[i].TrimEnd(';')).Append(fieldInitializers.Find(c => c.StartsWith(" = new " + type + "(")) ?? ";").AppendLine();
            }
            string repxCode = sb.ToString();
            // The report's Name becomes both the generated class name and its constructor name, so
            // compilation needs it to be a valid C# identifier.
            string reportName = reportZCodeBehind.Name;
           



            // The script's using directives are removed with ReportCompiler.UsingDirectivePattern
            // so the script can sit inside the class body; the template supplies its own usings.
            string scriptCode = reportZCodeBehind.ScriptsSource;
            //Clear usings
            System.Text.RegularExpressions.MatchCollection scriptUsingMatches =
            System.Text.RegularExpressions.Regex.Matches(scriptCode, ReportCompiler.UsingDirectivePattern,
            System.Text.RegularExpressions.RegexOptions.Multiline);
            foreach (var item in scriptUsingMatches)
            {
                scriptCode = scriptCode.Replace(item.ToString(), "");
            }

            // Template with three markers: ReportName for the class and constructor names,
            // RepxCode for the field lines and ScriptCode for the script members. The report,
            // DataSource and Tag fields give script code members with those names to compile
            // against.
            string CompileCode = @"
            using System;
            using System.Windows.Forms;
            using System.Data;
            using System.Drawing;
            using System.IO;
            using System.Linq;
            using System.Text.RegularExpressions;
            using System.Xml;
            using System.Xml.Serialization;
            using System.Collections.Generic;
            using System.Globalization;
            using System.Reflection;
            using DevExpress.XtraReports.UI;
            using DevExpress.XtraReports;
            using DevExpress.XtraPrinting;
            using DevExpress.Data;
            using System.Collections;
            using System.ComponentModel;

            namespace Raport
            {                    
                public class //ReportName
                {
                    private XtraReport report = new XtraReport();
                    private object DataSource;
                    private object Tag;

                    //RepxCode

                    //ScriptCode

                    public //ReportName()
                    {

                    }
                }               
            }
            ";

            // Replace substitutes every occurrence, so both ReportName markers receive the name.
            CompileCode = CompileCode.Replace("//RepxCode", repxCode).Replace("//ReportName", reportName).Replace("//ScriptCode", scriptCode);
            
            
            // CompilerVersion v4.0 selects the .NET 4 C# compiler for CodeDom.
            Dictionary<string, string> providerOptions = new Dictionary<string, string> { { "CompilerVersion", "v4.0" } };

            Microsoft.CSharp.CSharpCodeProvider provider = new Microsoft.CSharp.CSharpCodeProvider(providerOptions);
            var compilerParams = new System.CodeDom.Compiler.CompilerParameters();

            //Referenced Assemblies
            compilerParams.ReferencedAssemblies.Add("System.dll");
            compilerParams.ReferencedAssemblies.Add("System.Core.dll");
            compilerParams.ReferencedAssemblies.Add("System.Data.dll");
            compilerParams.ReferencedAssemblies.Add("System.Data.DataSetExtensions.dll");
            compilerParams.ReferencedAssemblies.Add("System.Xml.Serialization.dll");
            compilerParams.ReferencedAssemblies.Add("System.Xml.dll");
            compilerParams.ReferencedAssemblies.Add("mscorlib.dll");
            compilerParams.ReferencedAssemblies.Add("System.Windows.Forms.dll");
            compilerParams.ReferencedAssemblies.Add("System.Drawing.dll");
            compilerParams.ReferencedAssemblies.Add("System.Drawing.Design.dll");
            compilerParams.ReferencedAssemblies.Add("System.Runtime.Serialization.dll");
            compilerParams.ReferencedAssemblies.Add("System.IO.dll");
            compilerParams.ReferencedAssemblies.Add("System.Linq.dll");
            compilerParams.ReferencedAssemblies.Add("System.Globalization.dll");
            compilerParams.ReferencedAssemblies.Add("System.ComponentModel.dll");
            compilerParams.ReferencedAssemblies.Add("System.Reflection.dll");
            // Referencing the executing assembly lets the generated code use this assembly's
            // types.
            compilerParams.ReferencedAssemblies.Add(Assembly.GetExecutingAssembly().Location);



            //Task 1501 - zamiast podmieniać referencje .dll na konkretne wersje podmieniane są assembly najnowsze zainstalowane na komputerze, inaczej klasy i tak sobie zaciągają żądane DLLki zamiast ze swojego katalogu...
            var usedAssemblyNames = new List<AssemblyName>
            {
                new AssemblyName("DevExpress.XtraReports.v20.2"),
                new AssemblyName("DevExpress.XtraReports.v20.2.Extensions"),
                new AssemblyName("DevExpress.XtraPrinting.v20.2"),
                new AssemblyName("DevExpress.Utils.v20.2"),
                new AssemblyName("DevExpress.Utils.v20.2.UI"),
                new AssemblyName("DevExpress.Data.v20.2"),
                new AssemblyName("DevExpress.Office.v20.2.Core"),
                new AssemblyName("DevExpress.XtraLayout.v20.2"),
                new AssemblyName("DevExpress.Printing.v20.2.Core"),
                
            };

            // Each DevExpress assembly is loaded by simple name and referenced at the location it
            // resolved to, so the compiler sees the same copies the process loads. A name that
            // cannot be resolved makes Assembly.Load throw, and this method does not catch it.
            foreach (var an in usedAssemblyNames)
            {
                var ass = Assembly.Load(an);
                compilerParams.ReferencedAssemblies.Add(ass.Location);
            }


            compilerParams.WarningLevel = 1;
            compilerParams.GenerateExecutable = false;
            // The compiled assembly is loaded into the process and read from CompiledAssembly.
            compilerParams.GenerateInMemory = true;

            var compilerResults = provider.CompileAssemblyFromSource(compilerParams, CompileCode);
            
            // Errors holds warnings as well as errors, so any entry counts as failure;
            // WarningLevel 1 limits the warnings reported.
            if (compilerResults.Errors.Count > 0)
            {
                StringBuilder sbe = new StringBuilder();
                sbe.Append("Podczas kompilacji zostały zwrócone następujące błędy:").AppendLine();
                foreach (System.CodeDom.Compiler.CompilerError error in compilerResults.Errors)
                    sbe.Append(error.ErrorNumber + ": " + error.ErrorText + " (linia: " + error.Line + ")").AppendLine();



                System.Windows.Forms.MessageBox.Show(sbe.ToString(), "Błędy kompilacji",
                                  System.Windows.Forms.MessageBoxButtons.OK,
                                  System.Windows.Forms.MessageBoxIcon.Hand);
                // On failure a new empty report is returned, not the loaded layout.
                return new XtraReportSymfonia();
            }
            else
            {
                Assembly assembly = compilerResults.CompiledAssembly;
                object dataSourceItem = null;


                // Only the first custom attribute of each type is inspected, matched by a
                // substring of its full type name, and its first constructor argument must be a
                // Type. A type whose DataSourceDefinition attribute is not listed first is
                // skipped.
                foreach (var type in assembly.GetTypes())
                {
                    List<CustomAttributeData> attributes = new List<CustomAttributeData>(type.GetCustomAttributesData());

                    if (attributes.Count > 0)
                    {
                        CustomAttributeData firstAttr = attributes[0];
                        string attrAttributeTypeFullName = firstAttr.AttributeType.FullName;
                        object constructorArgument = firstAttr.ConstructorArguments[0].Value;

                        if (attrAttributeTypeFullName.Contains("DataSourceDefinition") && constructorArgument is Type)
                        {
                            // The type is instantiated only to obtain its Type, so it needs a
                            // parameterless constructor for CreateInstance to succeed.
                            dataSourceItem = Activator.CreateInstance(constructorArgument as Type);
                            break;
                        }

                    }
                }
                if (dataSourceItem != null)
                {
                    Type attrType = dataSourceItem.GetType();
                    // For a found type Foo, the data source becomes a new empty List<Foo>.
                    Type listType = typeof(List<>).MakeGenericType(attrType);
                    reportZCodeBehind.DataSource = Activator.CreateInstance(listType);
                }
                else
                {

                    // Without such a type, the report is still returned after the message, with no
                    // data source set.
                    System.Windows.Forms.MessageBox.Show("Brak źródła danych");
                }
                return reportZCodeBehind;
            };




        }
    }
}
