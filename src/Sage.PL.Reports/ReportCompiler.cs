/*
 * Turns a report layout into an in-memory compiled assembly and takes a data source object and
 * export format objects from it. CompileReportCode writes the layout to a temporary .repx file and
 * gathers assembly paths through PrepareDependenceList and LoadLocationAssembly. It then moves the
 * script's using directives to the top of the layout code, puts the scripts inside the report
 * class and compiles the result with the C# CodeDOM provider. Finally it scans the nested types of
 * the generated assembly for the two definition attributes and creates the types they name.
 */
using System.Collections.Generic;
using System.CodeDom.Compiler;
using DevExpress.XtraReports.Native;
using System.IO;
using Microsoft.CSharp;
using System.Reflection;
using System.Windows.Forms;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections;
using System;
using DevExpress.XtraReports.UserDesigner;
using DevExpress.Data.Utils;
using DevExpress.XtraReports.UI;

namespace Sage.PL.Reports
{
	public class ReportCompiler
	{
		#region private members

        /// <summary>
        /// Builds a map from assembly name to file path that becomes the compiler's reference list.
        /// It starts from the assemblies loaded in the current domain, then adds fixed framework
        /// and spreadsheet assemblies, the reporting library's framework references and the
        /// report's script references. Each of these is resolved only if its name is not yet a key,
        /// and names that cannot be resolved are dropped without notice.
        /// </summary>
        internal Dictionary<string, string> PrepareDependenceList(XtraReportSymfonia report)
        {
            ReferenceCollection ReferencedAssemblies = new ReferenceCollection();
            ReferencedAssemblies.AddRange(CompilerReferences.XtraReportsRefs.ToArray());
            Assembly[] allAss = AppDomain.CurrentDomain.GetAssemblies();
            Dictionary<string, string> result = new Dictionary<string, string>();

            foreach (Assembly item in allAss)
            {
                try
                {
                    // Dynamic assemblies have no file on disk, so they are skipped before Location
                    // is read.
                    if (item is System.Reflection.Emit.AssemblyBuilder) continue;
                    if (item.GetType().FullName == "System.Reflection.Emit.InternalAssemblyBuilder") continue;

                    // An assembly is taken only if this string is absent from its full name
                    // (IndexOf gives -1) or stands at the very start; otherwise it is skipped.
                    if (item.FullName.IndexOf("969db8053d3322ac") <= 0)
                    {
                        // Assemblies loaded from memory have an empty Location and cannot be
                        // referenced by path.
                        if (string.IsNullOrEmpty(item.Location)) continue;

                        string assemblyName = item.GetName().Name;

                        string existingLocation = "";
                        // When two loaded assemblies share a simple name, the stored path is kept
                        // only if its file is strictly newer. On equal or older write times, the
                        // assembly seen later overwrites it.
                        if (result.TryGetValue(assemblyName, out existingLocation))
                        {
                            DateTime oldAssemblyDate = File.GetLastWriteTime(existingLocation);
                            DateTime newAssemblyDate = File.GetLastWriteTime(item.Location);
                            if (oldAssemblyDate > newAssemblyDate)
                            {
                                continue;
                            }
                        }

                        result[assemblyName] = item.Location;
                    }
                }
                catch
                {

                }
            }

            ArrayList addRefsList = new ArrayList();
            addRefsList.Add("System, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); //UWAGA
            addRefsList.Add("System.Core, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); //UWAGA
            addRefsList.Add("System.Data, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); //UWAGA
            addRefsList.Add("System.Activities, Version=4.5.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35"); //UWAGA
            addRefsList.Add("System.Data.DataSetExtensions, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); //UWAGA
            addRefsList.Add("System.Xml, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); //UWAGA
            addRefsList.Add("System.Windows.Forms, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"); //UWAGA
            addRefsList.Add("System.Drawing, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");           //UWAGA
            addRefsList.Add("System.Drawing.Design, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a");  //UWAGA
            addRefsList.Add("System.Runtime.Serialization, Version=4.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089");  //UWAGA
            addRefsList.Add("DevExpress.XtraSpreadsheet.v20.2, Version=20.2.10.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a");
            addRefsList.Add("DevExpress.Spreadsheet.v20.2.Core, Version=20.2.10.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a");
            addRefsList.Add("DevExpress.Docs.v20.2, Version=20.2.10.0, Culture=neutral, PublicKeyToken=b88d1754d700e49a");

            // These entries are full display names; LoadLocationAssembly resolves each one that is
            // not yet a key, and it is stored under that full name.
            foreach (string assembly in addRefsList)
            {
                if (!result.ContainsKey(assembly))
                {
                    string assemblylocation = LoadLocationAssembly(assembly);
                    if (assemblylocation != null)
                    {
                        result.Add(assembly, assemblylocation);
                    }
                }
            }

            ArrayList CompilerRefs = new ArrayList(DevExpress.XtraReports.Native.CompilerReferences.GetFrameworkRefs()); //UWAGA
            if (report != null)
            {
                // Script references are used only when there is more than one, or a single one
                // longer than two characters, so a lone empty or very short entry is ignored.
                if ((report.ScriptReferences.Count() > 1) || ((report.ScriptReferences.Count() == 1) && (report.ScriptReferences[0].Length > 2)))
                    CompilerRefs.AddRange(report.ScriptReferences); //report
            }
            foreach (string _item in CompilerRefs)
            {
                // A reference such as "System.Data.dll" becomes "System.Data", so it can be
                // matched against keys and loaded by name.
                string item = _item.Replace(".dll", "");
                if (!result.ContainsKey(item))
                {
                    string assemblylocation = LoadLocationAssembly(item);
                    if (assemblylocation != null)
                    {
                        result.Add(item, assemblylocation);
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Resolves an assembly name to its file path. It tries the reporting library's
        /// AssemblyCache partial-name lookup first and then Assembly.Load. Exceptions from either
        /// are swallowed, and null is returned when neither finds the assembly.
        /// </summary>
        internal static string LoadLocationAssembly(string assembly)
        {
            Assembly assemblyToAdd = null;

            try
            {
                assemblyToAdd = AssemblyCache.LoadWithPartialName(assembly);
            }
            catch
            {

            }

            if (assemblyToAdd == null)
            {
                try
                {
                    assemblyToAdd = Assembly.Load(assembly);
                }
                catch
                {

                }
            }

            if (assemblyToAdd != null)
            {
                return assemblyToAdd.Location;
            }
            return null;
        }

        //Dyrektywa using na początku wiersza skryptu (nie instrukcja using (...)).
        internal const string UsingDirectivePattern = @"^\s*using\s[^;(]*;";

        //Dyrektywy using dopisywane do kodu kompilowanego raportu.
        private Dictionary<string, string> DependenceListAddToRepx()
        {
            // Maps namespaces to the using directives that are always put in front of the compiled
            // layout code. CompileReportCode also tries the namespace taken from each directive,
            // not the key, as an assembly name, so the last entry is resolved as
            // DevExpress.Spreadsheet.
            Dictionary<string, string> dependenceListAddToRepx = new Dictionary<string, string>()
            {
                {"System", "using System;"},
                {"System.Windows.Forms"," using System.Windows.Forms;"},
                {"System.Data", "using System.Data;"},
                {"System.Drawing", "using System.Drawing;"},
                {"System.IO", "using System.IO;"},
                {"System.Linq", "using System.Linq;"},
                {"System.Text.RegularExpressions", "using System.Text.RegularExpressions;"},
                {"System.Xml", "using System.Xml;"},
                {"System.Xml.Serialization", "using System.Xml.Serialization;"},
                {"System.Collections.Generic", "using System.Collections.Generic;"},
                {"System.Globalization", "using System.Globalization;"},
                {"System.Reflection", "using System.Reflection;"},
                {"DevExpress.XtraReports.UI", "using DevExpress.XtraReports.UI;"},
                {"DevExpress.XtraReports", "using DevExpress.XtraReports;"},
                {"DevExpress.XtraPrinting", "using DevExpress.XtraPrinting;"},
                {"DevExpress.Data", "using DevExpress.Data;"},
                {"System.Collections", "using System.Collections;"},
                {"System.ComponentModel", "using System.ComponentModel;"},
                {"DevExpress.XtraSpreadsheet.v20.2","using DevExpress.Spreadsheet;"},
            };
            return dependenceListAddToRepx;
        }
        #endregion

        #region public members
        /// <summary>
        /// With startCompilation true, the layout is loaded from a file into a new or given report;
        /// with false, the given report's current layout is used, or an empty one when reportObject
        /// is null. forPreview true skips the data source search. The returned ReportObjects always
        /// has Report set, but ReportDataSource and export formats are filled only after a
        /// successful compile.
        /// </summary>
        public ReportObjects CompileReportCode(bool startCompilation, bool forPreview, string reportRepxName = null, string xmlDataFile = null, XtraReportSymfonia reportObject = null, ReportParams rParams = null)
		{
			ReportObjects reportObjects = new ReportObjects();
            List<string> reportName = new List<string>();
            string pathToRepx = string.Empty;
            XtraReportSymfonia report;
            if (reportObject == null) report = new XtraReportSymfonia();
            else report = reportObject;
			//Przy reczynym layoucie startCompilation = true - zostaje skompilowany Raport Symfonia z domyslnego
			if (startCompilation)
			{
                // ReportOpeningLocation.Path takes priority, and rParams.ReportPath is used only
                // when that path is null.
                pathToRepx = ReportOpeningLocation.Path;
                if (pathToRepx == null && rParams != null)
                {
                    pathToRepx = rParams.ReportPath;
                }
                // The report's Tag receives a list holding one fixed footer string.
                reportName.Add(@"Stopka testowa firmy Sage Polska");
                report.LoadLayout(pathToRepx);
                report.Tag = reportName;
                // The loaded layout is saved again to a fresh file named <temp folder>\<new
                // GUID>.repx, and the GUID is recorded so FormClosingCommandHandler can delete the
                // file later. Compilation reads this copy, not the original.
                RepxTemp.Path = Path.GetTempPath();
                RepxTemp.Guid = Guid.NewGuid().ToString();
                RepxTemp.AllTemps.Add(RepxTemp.Guid);
                pathToRepx = RepxTemp.Path + "\\" + RepxTemp.Guid + ".repx";
                report.SaveLayout(pathToRepx);
			}
            //Tworzenie repx dla obiektu rekomendacji
            //Tworzenie repx dla wlasnego podgladu
			else
            {
                // Uses the same temporary-file scheme as above, but writes the in-memory report's
                // layout.
                RepxTemp.Path = Path.GetTempPath();
                RepxTemp.Guid = Guid.NewGuid().ToString();
                RepxTemp.AllTemps.Add(RepxTemp.Guid);
                pathToRepx = RepxTemp.Path + "\\" + RepxTemp.Guid + ".repx";
                report.SaveLayout(pathToRepx);
            }
				
			#region Ustawienia dla CompilerParameters
			CompilerParameters parameters = new CompilerParameters();
            //Pobranie dependeciList z metoody
            var dependenceList = PrepareDependenceList(report);
            //Dodanie referencji
			parameters.ReferencedAssemblies.AddRange(dependenceList.Values.ToArray());
            Dictionary<string, string> repxDependenceList = DependenceListAddToRepx();
			// The result is a library built in memory and exposed as results.CompiledAssembly,
			// with only severe warnings reported.
			parameters.WarningLevel = 1;
			parameters.GenerateExecutable = false;
			parameters.GenerateInMemory = true;
			#endregion
			#region Zastosowanie referencji wciagnietych w repx
			using (System.IO.StreamReader reportBytes = new System.IO.StreamReader(pathToRepx))
				new XtraReportSymfonia().LoadLayout(reportBytes.BaseStream);
			
			#endregion
			Assembly generated = null;

			#region Tworzenie odwolania do repx projektu startowego
			using (CSharpCodeProvider codeProvider = new CSharpCodeProvider())
			{
				using (System.IO.StreamReader reportReader = new System.IO.StreamReader(pathToRepx))
				{
                    // sprawdzanie zależności
                    string repxFile = reportReader.ReadToEnd();
                    // The script code comes from the report object, not from the temporary file
                    // text read just above.
                    string resultScriptsSource = report.ScriptsSource;
                    // Each using directive at the start of a script line is cut from the scripts
                    // and placed before the layout code, because using directives must come before
                    // the namespace and class declarations of the source. A using statement with a
                    // parenthesis does not match.
                    foreach (var item in Regex.Matches(resultScriptsSource, UsingDirectivePattern, RegexOptions.Multiline))
                    {
                        string usingNamespace = item.ToString();
                        resultScriptsSource = resultScriptsSource.Replace(usingNamespace, "");
                        repxFile = usingNamespace + "\n" + repxFile;
                        // Removing the keyword and semicolon yields the namespace, e.g. "using
                        // System.Text;" becomes "System.Text". That name is then tried as an
                        // assembly when it is not already a reference key.
                        usingNamespace = usingNamespace.Replace("using", " ").Replace(";", " ").Trim();
                        if (!repxDependenceList.ContainsKey(usingNamespace))
                        {
                            repxFile = item.ToString() + '\n' + repxFile;
                        }
                        if (!dependenceList.ContainsKey(usingNamespace))
                        {
                            string assemblylocation = LoadLocationAssembly(usingNamespace);
                            if (assemblylocation != null)
                            {
                                parameters.ReferencedAssemblies.Add(assemblylocation);
                            }
                        }

                    }
                    // Each fixed directive is also placed in front, and its trimmed namespace is
                    // resolved as an assembly when it is not yet referenced.
                    foreach (var item in repxDependenceList.Values)
                    {
                        string usingNamespace = item.Replace("using", " ").Replace(";", " ").Trim();
                        repxFile = item + '\n' + repxFile;
                        if (!dependenceList.ContainsKey(usingNamespace))
                        {
                            string assemblylocation = LoadLocationAssembly(usingNamespace);
                            if (assemblylocation != null)
                            {
                                parameters.ReferencedAssemblies.Add(assemblylocation);
                            }
                        }
                    }

                    // The scripts go right after the second opening brace of the combined text.
                    // The prepended using lines hold no braces, so this is a brace of the layout
                    // code: if it begins "namespace N { class R {", the scripts become the first
                    // members of R.
                    int classStartAt = repxFile.IndexOf('{');
                    classStartAt = repxFile.IndexOf('{', classStartAt + 1);
                    repxFile = repxFile.Insert(classStartAt + 1, resultScriptsSource);

                    CompilerResults results = codeProvider.CompileAssemblyFromSource(
                    parameters,
                    repxFile
                    );

                    // On compile errors the user sees a message, generated stays null, the
                    // attribute scan is skipped and only the report is returned.
                    if (results.Errors.HasErrors)
                    {
                        MessageBox.Show("Błędy w kompilacji. Brak ustawionego źródła danych.");
                    }
                    else
                    {
                        generated = results.CompiledAssembly;
                    }

				}
			}
            #endregion
            #region Przypisanie atrybutow
			// Set once a data source is created; it breaks out of both search loops and tells the
			// final step that Report is already assigned.
			bool processClasses = false;
            
			try
			{
				if (generated != null)
				{
                    // Only nested types are examined. The first one whose
                    // DataSourceDefinitionAttribute names a non-null type wins, and that type is
                    // created through its parameterless constructor.
                    if (!forPreview)
                    {
                        foreach (Type type in generated.GetTypes())
                        {
                            foreach (Type nt in type.GetNestedTypes())
                            {

                                // Passing true also counts attributes inherited from base types.
                                object[] attrib = nt.GetCustomAttributes(typeof(DataSourceDefinitionAttribute), true);

                                if (attrib != null && attrib.Count() > 0)
                                {
                                    DataSourceDefinitionAttribute attribute = attrib[0] as DataSourceDefinitionAttribute;//Przypisanie znaczników

                                    if (attribute != null)
                                        if (attribute.Name != null)
                                        {
                                            reportObjects.Report = report;
                                            reportObjects.ReportDataSource = Activator.CreateInstance(attribute.Name);
                                            processClasses = true;
                                            break;
                                        }
                                }


                            }
                            if (processClasses)
                                break;
                        }
                    }
                    // Export formats are collected even in preview mode and without an early exit,
                    // so each marked nested type adds one instance.
                    foreach (Type type in generated.GetTypes())
                    {
                        foreach (Type nt in type.GetNestedTypes())
                        {

                            object[] attrib = nt.GetCustomAttributes(typeof(ExportFormatDefinitionAttribute), true);

                            if (attrib != null && attrib.Count() > 0)
                            {
                                ExportFormatDefinitionAttribute attribute = attrib[0] as ExportFormatDefinitionAttribute;//Przypisanie znaczników

                                if (attribute != null)
                                    if (attribute.Name != null)
                                    {
                                        reportObjects.ExportFormats.Add(Activator.CreateInstance(attribute.Name));
                                    }
                            }


                        }

                    }
                }

			}
			catch (Exception ex)
			{
				// A failure while reading types or creating instances is only shown and not
				// rethrown; objects created before it stay in the result.
				MessageBox.Show(ex.Message);
			}
			#endregion
            // Ensures Report is set when no data source was found, including after a failed
            // compile.
            if(!processClasses) reportObjects.Report = report;
			return reportObjects;
		}
		#endregion
	}
}
