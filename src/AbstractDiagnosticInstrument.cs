/*
 * Defines the base for the diagnostic checks and the result object they fill. ReportResult builds
 * a DiagnositcResult from the subclass's empty table, handling text and title, and then lets the
 * subclass add rows to that table through InnerReportResult. Two recursive directory walkers are
 * shared with subclasses for scanning files.
 */
using System;
using System.Data;
using System.IO;

namespace VALRELIO.Runtime.Diagnostics
{
	public abstract class AbstractDiagnosticInstrument : IDiagnosticInstrument
	{
		#region IDiagnosticInstrument 成员

		protected abstract string GetTitle();

		protected abstract string GetProcessMethod();

		protected abstract DataTable CreateDataTable();
		
		public abstract int Priority { get;}

        /// <summary>
        /// Passes every file in rootDir that matches pattern to callback, then recurses depth-first
        /// into each subdirectory, so a folder's files come before those of its children.
        /// </summary>
        protected static void IterateSelfAndSubDirectory(string rootDir,string pattern,Action<string> callback)
        {
            string[] files = Directory.GetFiles(rootDir, pattern);
            foreach (string file in files)
            {
                callback.Invoke(file);
            }
            Array.ForEach(Directory.GetDirectories(rootDir), subDir => IterateSelfAndSubDirectory(subDir, pattern, callback));
        }

        /// <summary>
        /// Passes each subdirectory of rootDir to callback, then each file, before recursing.
        /// rootDir itself is never passed, so callers must check it separately.
        /// </summary>
        protected static void IterateSelfAndSubDirectory(string rootDir, Action<string> callback)
        {
            string[] subDirs = Directory.GetDirectories(rootDir);
            foreach (string dir in subDirs)
            {
                callback.Invoke(dir);
            }
            string[] files = Directory.GetFiles(rootDir);
            foreach (string file in files)
            {
                callback.Invoke(file);
            }
            Array.ForEach(subDirs, subDir => IterateSelfAndSubDirectory(subDir, callback));
        }
        protected abstract void InnerReportResult(DiagnositcResult result);

        public DiagnositcResult ReportResult()
        {
            // CreateDataTable supplies the columns but no rows, so an instrument that finds
            // nothing leaves the table empty.
            DiagnositcResult result = new DiagnositcResult(CreateDataTable(), GetProcessMethod(), GetTitle());
            this.InnerReportResult(result);
            return result; 
        }
		#endregion
	}

	public class DiagnositcResult
	{
		private string _title;
		public string Title
		{
			get { return _title; }
			set { _title = value; }
		}

        private string _processMethod;
        public string GenericProcessMethod
		{
            get { return _processMethod; }
            set {_processMethod = value ; }
		}

		private DataTable _data;
		public DataTable Data
		{
			get { return _data; }
			set{ _data =value;} 
		}

		public DiagnositcResult(DataTable data, string method, string title)
		{
			_data = data;
			_processMethod = method;
			_title = title;
		}
	}
}
