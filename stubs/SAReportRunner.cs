// Stand-in for the modelling tool's report engine (SALIBNET.SAReportRunner, sa.LibNetCS), a host
// that is not rebuilt here.
using System;
using System.Collections;

namespace sa
{
	public static class LibNetCS
	{
		public enum SAOBJ
		{
			iOBJECT_DIAGRAM = 1
		}
	}
}

namespace SALIBNET
{
	public class SAReportRunner
	{
		public string encyc_str_access { get; set; }
		public string server_str_access { get; set; }
		public string reportname_access { get; set; }
		public string reportfile_access { get; set; }
		public string rptText_access { get; set; }
		public string swgstr_access { get; set; }
		public string tempfolder_access { get; set; }
		public string user_access { get; set; }
		public long wsID_access { get; set; }
		public string xslfile_access { get; set; }
		public string LogFolder_access { get; set; }
		public string fileCache_access { get; set; }
		public bool Debug_access { get; set; }
		public string StrConn_access { get; set; }

		public bool RunReport(ref string output, ref string key, ref Hashtable table)
		{
			return false;
		}
	}
}
