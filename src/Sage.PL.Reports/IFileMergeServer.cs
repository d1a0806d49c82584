/*
 * Contract for appending in-memory documents with a data string and an optional path, saving to a
 * path, and exposing a settable item count and export format.
 */
using System.IO;

namespace Sage.PL.Reports
{
	public interface IFileMergeServer
	{
		int ObjectToMergeCount { get; set; }

		void AppendDocument(MemoryStream stream, string data);

		void AppendDocument(MemoryStream stream, string data, string path);
		
		void SaveDocument(string path);

		object ExportFormat { get; set; }
	}
}
