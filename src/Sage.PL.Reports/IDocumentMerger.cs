/*
 * Contract for appending in-memory documents, each with an accompanying data string and an
 * optional path, and then saving the result to a path.
 */
using System.IO;
using DevExpress.XtraReports.Native;

namespace Sage.PL.Reports
{
	public interface IDocumentMerger
	{
		void AppendDocument(MemoryStream ms, string PersonalData);

		void AppendDocument(MemoryStream ms, string PersonalData, string path);

		void SaveDocument(string path);
	}
}
