/*
 * Runs report and metadata queries against an encyclopedia database on SQL Server and passes
 * report output through an XSL stylesheet. SetupConnectionString builds the connection string for
 * all three database paths: the class name list, the report runner and the metadata reader.
 * ProcessDDIDReport selects one object by class and identity into the caller's XmlDocument, finds
 * its minor type through a second report, splits the requested field path and hands it to
 * ProcessFields. RunLibnetReport returns either transformed XML or an <Error> element through the
 * same ref string.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Collections;
using System.Collections.Specialized;
using System.Linq;
using System.Xml.Xsl;
using System.Net;
using System.IO.Compression;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Data.SqlClient;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Security.Principal;

namespace SARestWebService
{
	public partial class SARestWebServiceWebImplementor
	{
		#region Private members

		#region Methods, Private

		/// <summary>
		/// Returns the distinct CleanupName'd first-column values, in read order, of the SQL from
		/// GetNameMetadata; for example, rows "A","A","B" give [A,B]. It returns null when the
		/// encyclopedia or its schema is invalid, when the query yields no rows (status set to 401)
		/// or on any exception.
		/// </summary>
		private ArrayList GetMinorTypeListForSpecifiedClass(string sClientLoginName, string sServerName, string sEncyName, int nclassnumber)
		{
			DbConnection aConnection = null;
			DbCommand aCommand = null;
			DbDataReader aReader = null;

			string sConnection;
			bool bWinsecurity = false;
			string nameMetadata = "";
			ArrayList minorTypeArrayList = null;
			bool bValidEncy = false;
			bool bEnterpriseEncy = false;
			bool bValidSchema = false;

			try
			{
				// Both ref flags are filled here; bValidSchema is only consulted once bValidEncy
				// is true.
				bValidEncy = IsValidEncylopedia(sServerName, sEncyName, sClientLoginName, ref bEnterpriseEncy, ref bValidSchema);

				if (bValidEncy)
				{
					if (bValidSchema)//only goes to DB if the encyclopedia schema is valid
					{
						nameMetadata = GetNameMetadata(sClientLoginName, bEnterpriseEncy, nclassnumber);
						sConnection = "";
						SetupConnectionString(ref sConnection, sServerName, sClientLoginName, ref bWinsecurity);
						aConnection = new SqlConnection(sConnection);
						aConnection.Open();
						// The connection string names only the server, so the encyclopedia
						// database is selected here.
						aConnection.ChangeDatabase(sEncyName);

						aCommand = aConnection.CreateCommand();
						aCommand.CommandText = nameMetadata;
						aReader = aCommand.ExecuteReader();

						if (aReader.HasRows)
						{
							minorTypeArrayList = new ArrayList();
							while (aReader.Read())
							{
								string nametoAdd = aReader.GetString(0);
								nametoAdd = CleanupName(nametoAdd);
								if (!minorTypeArrayList.Contains(nametoAdd))
								{
									minorTypeArrayList.Add(nametoAdd);
								}
							}
						}
						else
						{
							// An empty result is reported as Unauthorized and the list stays null.
							WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
						}

						aReader.Close();
					}
				}

				// The reader was already closed on the schema path, so only the connection needs
				// closing here.
				if (aConnection != null)
				{
					aConnection.Close();
				}

				aConnection = null;
				return minorTypeArrayList;
			}
			catch (System.Exception)
			{
				if (aReader != null)
				{
					aReader.Close();
				}
				if (aConnection != null)
				{
					aConnection.Close();
				}
				// Every exception, whatever its cause, gets this description and a null result.
				WebOperationContext.Current.OutgoingResponse.StatusDescription = "Could not locate entry in sysdatabases for database '" + sEncyName + "'. No entry found with that name. Make sure that the name is entered correctly.";
				return null;
			}
		}

		/// <summary>
		/// Takes the element name of the parent of the first Identity element in the transformed
		/// report output; for output
		/// &lt;Root&gt;&lt;Process&gt;&lt;Identity&gt;42&lt;/Identity&gt;&lt;/Process&gt;&lt;/Root&gt;
		/// the result is "Process". It returns "" when the output is empty or holds no Identity
		/// element, and has no catch of its own.
		/// </summary>
		private string GetMinorTypeForGivenDDID(string sClientLoginName, string sServerName, string sEncyName, string sworkspace, string sDiagramTypeName, string sXSLBasePath, string sDDID)
		{
			string sRpttext;
			string sRptXmlOut = string.Empty;

			var xEDoc = new XmlDocument();
			string minor_type = "";

			// long.Parse rejects a non-numeric DDID before any report runs and normalises the
			// text, so "007" is written as 7.
			sRpttext = "TABULAR 1 { Select SAAllProps Where \"Identity\" = \"" + long.Parse(sDDID) + "\" }";

			RunLibnetReport(ref sRptXmlOut, sRpttext, sClientLoginName, sServerName, sEncyName, sworkspace, sDiagramTypeName, sXSLBasePath);
			if (sRptXmlOut != null && sRptXmlOut.Length > 0)
			{
				XmlNode DDIDNode = null;

				xEDoc.LoadXml(sRptXmlOut);
				DDIDNode = xEDoc.SelectSingleNode("//Identity");
				if (DDIDNode != null)
				{
					XmlNode parentNode = DDIDNode.ParentNode;
					if (parentNode != null)
					{
						minor_type = parentNode.Name;
					}
				}
			}


			return minor_type;
		}
		


		/// <summary>
		/// Replaces xDoc with the report for one class and identity, then, when sFields is given,
		/// lets ProcessFields work on xDoc through its ref. The return value is a message only when
		/// HandleEncyclopediaWorkspaceFields yields one; otherwise it is null and the caller reads
		/// xDoc.
		/// </summary>
		private Message ProcessDDIDReport(string sURI, int classnumber, string sClientLoginName, string sFields, string sXSLBasePath, ref XmlDocument xDoc, string sServerName, string sEncyName, string sworkspace, string sTypeName, string sDiagramTypeName, string sDDID)
		{
			string sRpttext; 
			string sRptXmlOut = string.Empty;
			string[] fieldStringSplit;
			string RequestedFields;
			string InstancePath;
			string minor_type;

			XmlNode ResultantNode = null;
			Message resultMessage = null;

			int OpenBracketIndex;
			bool HasRelatedFields;

			

			sRpttext = "TABULAR 1 { Select SAAllProps Where \"Class\" = " + classnumber + @" Where ""Identity"" = """ + long.Parse(sDDID) + @""" }";

			RunLibnetReport(ref sRptXmlOut, sRpttext, sClientLoginName, sServerName, sEncyName, sworkspace, sDiagramTypeName, sURI);
			if (sRptXmlOut == null || sRptXmlOut.Length == 0)
			{
				return null;
			}


			// The InnerXml setter discards the document's previous content and throws XmlException
			// on malformed text.
			xDoc.InnerXml = sRptXmlOut;

			if (sFields != null)
			{
				RequestedFields = string.Empty;
				InstancePath = "";

				// The type name goes in as the diagram type name and the URI as the stylesheet
				// base path for this second report.
				minor_type = GetMinorTypeForGivenDDID(sClientLoginName, sServerName, sEncyName, sworkspace, sTypeName, sURI, sDDID);
				OpenBracketIndex = sFields.IndexOf('(');
				HasRelatedFields = false;

				// ProcessFields receives the type name in its XSL base path argument.
				sXSLBasePath = sTypeName;
				resultMessage = HandleEncyclopediaWorkspaceFields(sClientLoginName, sServerName, sEncyName, sworkspace, sFields);
				if (resultMessage != null)
				{
					return resultMessage;
				}

				// The split is at the first '('; "a/b/c(x,y)" gives path "a/b/c" and fields
				// "(x,y)". A '(' at index 0 falls to the else branch, which keeps the whole
				// string.
				if (OpenBracketIndex > 0)
				{
					InstancePath = sFields.Substring(0, OpenBracketIndex);
					RequestedFields = sFields.Substring(OpenBracketIndex);

					HasRelatedFields = true;
				}
				else
				{
					InstancePath = sFields;
					RequestedFields = sFields;
					HasRelatedFields = false;
				}

				// Only one trailing slash is removed.
				if (InstancePath.EndsWith("/"))
				{
					InstancePath = InstancePath.Substring(0, InstancePath.Length - 1);
				}


				// Without parentheses the fields are the segments from the fourth on:
				// "e/w/t/Name/Sub" gives "Name/Sub", while "e/w/t" keeps the whole path.
				if (!HasRelatedFields)
				{
					fieldStringSplit = null;
					int I = -1;

					fieldStringSplit = InstancePath.Split('/');
					I = fieldStringSplit.Count<string>();

					if (I > 3)
					{
						RequestedFields = fieldStringSplit[3];
					}

					for (I = 4; I < fieldStringSplit.Count<string>(); I++)
					{
						RequestedFields += '/' + fieldStringSplit[I];
					}
				}

				ProcessFields(sURI, classnumber, sClientLoginName, RequestedFields, ref xDoc, sServerName, sEncyName, sworkspace, minor_type, sXSLBasePath, ref ResultantNode);
			}

		
	
		
			// On this path the result lives in xDoc, not in the return value.
			return null;
		}
		
	
		/// <summary>
		/// Reads a named query parameter of the current request; it gives null when the query is
		/// empty or lacks the name, and joins repeated values with commas.
		/// </summary>
		private string sGetQuery(string sItem)
		{
			IncomingWebRequestContext request = WebOperationContext.Current.IncomingRequest;

			NameValueCollection qparams = request.UriTemplateMatch.QueryParameters;

			if (qparams.Count != 0)
			{
				string strParamvalue = qparams.Get(sItem);
				return strParamvalue;
			}
			else
			{
				return null;
			}
		}


		/// <summary>
		/// Both credential entries must be present in the connection strings section, or the
		/// indexer returns null and the read throws. SQL authentication is used only when both user
		/// and password are non-empty; otherwise Windows security is requested and bWinSecurity
		/// stays true.
		/// </summary>
		private void SetupConnectionString(ref string sConnection, string sServer, string sUserName, ref bool bWinSecurity)
		{
			AppSettingsReader v_DefaultAppSettingsReader = new AppSettingsReader();
			
			sConnection = string.Empty;

			string strServerName = GetFullSQLInstanceName(sServer);

			string sPassword = string.Empty;
			bWinSecurity = true;
			string dbUser = ConfigurationManager.ConnectionStrings[SARestWebServiceEntryPoint.STR_CONFIG_DBUSER].ConnectionString;
			sPassword = ConfigurationManager.ConnectionStrings[SARestWebServiceEntryPoint.STR_CONFIG_DBPASSWORD].ConnectionString;
			
			// Each part ends with ';', so the tags can be appended one after another.
			sConnection = sConnection + STR_SERVERTAG + strServerName + ';';

			if (dbUser.Length > 0 && sPassword.Length > 0)
			{
				bWinSecurity = false;
				sConnection = sConnection + SARestWebServiceEntryPoint.STR_USERTAG + dbUser + ';';
				sConnection = sConnection + SARestWebServiceEntryPoint.STR_PASSWORDTAG + sPassword + ';';
			}
			else
			{
				sConnection = sConnection + STR_SECURITYWINSQLTAG + STR_SECURITYWINSQL + ';';
			}
		}
		



		/// <summary>
		/// A report text's quoted literal has no escape for a double quote, so a value holding one is refused.
		/// </summary>
		private static string CheckReportLiteral(string sValue)
		{
			if (sValue.Contains("\""))
			{
				throw new ArgumentException("Not a valid name: " + sValue);
			}
			// The value comes back unchanged so the call can sit inside a concatenation; a null
			// value throws on Contains.
			return sValue;
		}

		/// <summary>
		/// sRptOut from the runner is a file path, used as the transform input and deleted
		/// afterwards. If the run fails or gives empty output, the method returns with the runner's
		/// output as it stands. Otherwise sRptOut becomes the transformed XML, and any exception
		/// turns it into "&lt;Error&gt;message&lt;/Error&gt;".
		/// </summary>
		private void RunLibnetReport(ref string sRptOut, string sRpt, string authname, string sServerName, string sEncyName, string strworkspace, string sDiagramTypeName, string sBasePath)
		{
			bool bWinSecurity = false;
			sRptOut = string.Empty;
			string sMessage = string.Empty;

			string strServerName = GetFullSQLInstanceName(sServerName);

		    string sTempPath  = "";
		
			try
			{
				string sConnect = "";
				string sKeyname = "";
				Hashtable hashReport = null;
				bool bStatus = false;
				bool bWorkSpaceEnabled = false;

				SALIBNET.SAReportRunner saRunner = new SALIBNET.SAReportRunner();
				
				SetupConnectionString(ref sConnect, sServerName, authname, ref bWinSecurity);

				saRunner.encyc_str_access = sEncyName;
				saRunner.server_str_access = strServerName;
				saRunner.reportname_access = "";
				saRunner.reportfile_access = "";
				saRunner.rptText_access = sRpt;
				saRunner.swgstr_access = "";
				saRunner.tempfolder_access = SARestWebServiceEntryPoint.mstrTempFolder;

				saRunner.user_access = authname;
				


				// The workspace id is parsed only for workspace-enabled encyclopedias; a parse
				// failure lands in the catch.
				bWorkSpaceEnabled = IsEncyclopediaWorkspaceEnabled(authname, sServerName, sEncyName);
				if (bWorkSpaceEnabled)
				{
					saRunner.wsID_access = long.Parse(strworkspace);
				}

				saRunner.xslfile_access = "";
				saRunner.LogFolder_access = "";
				saRunner.fileCache_access = "";
				saRunner.Debug_access = false;
				saRunner.StrConn_access = sConnect;

				sKeyname = "";

				bStatus = saRunner.RunReport(ref sRptOut, ref sKeyname, ref hashReport);
				if (hashReport != null)
				{
					hashReport.Clear();
					hashReport = null;
				}

				saRunner = null;

				if (!bStatus)
				{
					return;
				}

				if (sRptOut.Length == 0)
				{
					return;
				}

				// Kept so the runner's file is deleted after the transform or after a later
				// failure.
				sTempPath = sRptOut;


				XmlDocument xmlOut = new XmlDocument();

				RestXslExtension gcxsl = new RestXslExtension();
				
				string strXslPath = SARestWebServiceEntryPoint.m_strStylesheetFolder + "SARestWebService.xsl";
				string strTempFolder = "";

				Hashtable wsHash = new Hashtable();
				// A missing Name, Baseline, Description or Path key makes the ToString calls below
				// throw, which ends in the <Error> result.
				GetWorkspaceInformation(authname, sServerName, sEncyName, strworkspace, wsHash);

				strTempFolder = SARestWebServiceEntryPoint.mstrTempFolder + @"\";
				XsltArgumentList args = new XsltArgumentList();
				args.AddParam("BasePath", string.Empty, sBasePath);
				args.AddParam("Encyclopedia", string.Empty, sEncyName);
				args.AddParam("Workspaceid", string.Empty, strworkspace);
				args.AddParam("WorkspaceName", string.Empty, wsHash["Name"].ToString());
				args.AddParam("WorkspaceBaseline", string.Empty, wsHash["Baseline"].ToString());
				args.AddParam("WorkspaceDescription", string.Empty, wsHash["Description"].ToString());
				args.AddParam("WorkspacePath", string.Empty, wsHash["Path"].ToString());
				args.AddParam("TempFolder", string.Empty, strTempFolder);

				if (gcxsl != null)
				{
					// The stylesheet reaches the extension's methods through the namespace
					// urn:SARestWebService.
					args.AddExtensionObject("urn:SARestWebService", gcxsl);
				}
				// An empty diagram type name is replaced by the literal "DiagramTypeName"; a null
				// one throws.
				if (sDiagramTypeName.Length > 0)
				{
					args.AddParam("DiagramTypeName", string.Empty, sDiagramTypeName);
				}
				else
				{
					args.AddParam("DiagramTypeName", string.Empty, "DiagramTypeName");
				}

		
				// The settings disable the document() function and enable embedded script; the
				// resolver lets the stylesheet load its imports and includes.
				XsltSettings xslt_settings = new XsltSettings(false, true);
				XslCompiledTransform xform = new XslCompiledTransform();
				
				xform.Load(strXslPath, xslt_settings, new XmlUrlResolver ());
				
				// Disposing the writer completes the appended content before InnerXml is read.
				using (XmlWriter writer = xmlOut.CreateNavigator().AppendChild())
				{
					xform.Transform(sRptOut, args, writer);
				}

				sRptOut = xmlOut.InnerXml;
				
				xform = null;
				xslt_settings = null;
				args.Clear();
				args = null;

				xmlOut = null;
				wsHash.Clear();
				wsHash = null;
				gcxsl = null;
				
			}
			catch (System.Exception e)
			{
				sMessage = e.Message;
				sMessage = "<Error>" + sMessage + "</Error>";
				sRptOut = sMessage;
			}
			// Runs after both success and failure; with an empty path nothing was produced to
			// delete.
			DeleteTempFile(sTempPath);
			
		}

		/// <summary>
		/// Runs sSql on the encyclopedia database and leaves sMetadata holding the first column of
		/// the last row, so rows "x","y" give "y". On no rows or any exception, sMetadata keeps its
		/// incoming value because errors are swallowed. The finally block closes the reader before
		/// the connection.
		/// </summary>
		private void GetMetadataXML(ref System.String sMetadata, System.String sServerName, System.String sClientLoginName, System.String sEncyName, System.String sSql)
		{
			DbConnection aConnection = null;
			DbCommand aCommand;
			DbDataReader aReader = null;

			string sConnection;
			bool bWinsecurity = false;

			try
			{
				sConnection = "";
				SetupConnectionString(ref sConnection, sServerName, sClientLoginName, ref bWinsecurity);
				aConnection = new SqlConnection(sConnection);
				aConnection.Open();
				aConnection.ChangeDatabase(sEncyName);


				aCommand = aConnection.CreateCommand();
				aCommand.CommandText = sSql;
				aReader = aCommand.ExecuteReader();

				if (aReader.HasRows)
				{
					while (aReader.Read())
					{
						sMetadata = aReader.GetString(0);
					}
				}
			}
			catch (System.Exception) {}
			finally
			{
				if (aReader != null)
				{
					aReader.Close();
				}
				aReader = null;

				if (aConnection != null)
				{
					aConnection.Close();
				}
				aConnection = null;
			}
		}
		#endregion
		#endregion

	}



}
