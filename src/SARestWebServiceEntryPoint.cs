using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ServiceProcess;
using System.Xml;
using System.Diagnostics;
using SALIBNET;
using Microsoft.Win32;
using System.Security.Principal;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security.Cryptography;



namespace SARestWebService
{
    class MultipleDefinition
    {
        public String strMinorTypeName;
        public String strSearchpath;
        public String strFieldRequested;

        public MultipleDefinition()
        {
        }
    }

	/// <summary>
	/// Helper for stylesheets. It turns display names into valid XML names and back.
	/// </summary>
	public class RestXslExtension
	{
		//ref: http://www.w3.org/TR/microdata/
		public String CleanupName(String sName)
		{
			// Each listed character becomes a dash-wrapped token first. Any remaining invalid
			// characters are then escaped by EncodeName. For example, "A.B" becomes "A-dot-B".
			String sNewName = sName.Replace(" ", "-spa-");
			sNewName = sNewName.Replace("(", "-opb-");
			sNewName = sNewName.Replace("?", "-que-");
			sNewName = sNewName.Replace("%", "-per-");
			sNewName = sNewName.Replace(")", "-clb-");
			sNewName = sNewName.Replace("\\", "-bws-");
			sNewName = sNewName.Replace("$", "-dol-");
			sNewName = sNewName.Replace(".", "-dot-");
            sNewName = sNewName.Replace("/", "-fws-");
            sNewName = sNewName.Replace("&", "-amp-");
            sNewName = sNewName.Replace(":", "-col-");
            sNewName = sNewName.Replace("'", "-quo-");

			// EncodeName runs last, so its _xHHHH_ escapes never touch the tokens, which are all
			// valid name characters.
			sNewName = XmlConvert.EncodeName(sNewName);
			return sNewName;
		}

		public string RestoreName(string sName)
		{
			// DecodeName runs first, reversing the order of CleanupName, so a token whose leading
			// dash EncodeName escaped is found again. A name that already contained text such as
			// "-spa-" before cleanup comes back changed, for example with a space in its place.
			String sNewName = XmlConvert.DecodeName(sName).Replace("-spa-", " ");
            sNewName = sNewName.Replace("-opb-", "(");
            sNewName = sNewName.Replace("-que-", "?");
            sNewName = sNewName.Replace("-per-", "%");
            sNewName = sNewName.Replace("-clb-", ")");
            sNewName = sNewName.Replace("-bws-", "\\");
            sNewName = sNewName.Replace("-dol-", "$");
            sNewName = sNewName.Replace("-dot-", ".");
            sNewName = sNewName.Replace("-fws-", "/");
            sNewName = sNewName.Replace("-amp-", "&");
            sNewName = sNewName.Replace("-col-", ":");
            sNewName = sNewName.Replace("-quo-", "'");
			return sNewName;
		}


	}


	/// <summary>
	/// Process entry point. It hands Service1 to the service control manager, and the static fields
	/// below hold settings that OnStart fills.
	/// </summary>
	internal static class SARestWebServiceEntryPoint
	{
		static void Main()
		{
			ServiceBase[] ServicesToRun;
			ServicesToRun = new ServiceBase[] { new Service1() };
			ServiceBase.Run(ServicesToRun);
		}


		#region SAWebServiceConfigManager

		public const int SCHEMAVERSION = 10;
		private const bool Debug = false;
		public static string mstrTempFolder = "";

		public static string mstrSAHtmlFolder = "";

		public static string mstrSAJavaExePath = "";


		//
		// Resources Config file
		public static string STR_SAIWP_FOLDER = "SAXT Publisher";
		public static string STR_SAENCY_PROFESSIONAL = "Professional";
		public static string STR_SAENCY_SCHEMAVERSION = "SchemaVersion";

		/// <summary>
		/// Gives "SAXT Publisher\Reports\", a relative path with a trailing backslash.
		/// </summary>
		public static string STR_DEFAULT_REPORT_FOLDER = STR_SAIWP_FOLDER + "\\" + "Reports" + "\\";
		public static string STR_DEFAULT_STYLESHEET_FOLDER = STR_SAIWP_FOLDER + "\\" + "Stylesheets" + "\\";

		// Here we define stylesheet folder programmatically
		public static string m_strStylesheetFolder = "";
		public static string m_strRelationFile = "";
		/// <summary>
		/// Cleared only when the AddMachineName app setting is exactly "false".
		/// </summary>
		public static bool m_bAddMachineName = true;		// flag to indicate whether Machine Name should be pre-prended to generated file name
															// set to false to prevent the same behaviour

		// Configuration values
		public static string STR_CONFIG_DBUSER = "DBUser";
		public static string STR_CONFIG_DBPASSWORD = "DBPassword";

		// AppSettings Configuration values
		public static string STR_APPSETTINGS_ADD_MACHINE_NAME = "AddMachineName";
		public static string STR_USERTAG = "User ID=";
		public static string STR_PASSWORDTAG = "Password=";

		#endregion SAWebServiceConfigManager


		public static string STR_JAVA_EXE_PATH = "java.exe";

		public static RelFileParser RelationFileParser = null;

	}

}
