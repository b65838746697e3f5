/*
 * Builds an XML reply message from a field-selection path by running encyclopedia reports and
 * pruning their results down to the requested fields. ExtractFieldsFromQuery splits the path into
 * a type part and a parenthesised field part, runs one or more reports through RunLibnetReport,
 * and adds symbol and relation data. It then hands the document to ProcessFields, which prunes
 * each matched node and recurses into related objects, running a fresh report for each identity.
 * HandleEncyclopediaWorkspaceFields answers encyclopedia-name and workspace-only requests before
 * any report runs, and returns null to let the caller continue. The remaining helpers map server
 * names to SQL Server instance names, list databases whose SAProperties table enables the
 * optimized reader, and wrap name conversion and attribute creation.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Linq;
using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Dispatcher;
using System.Security.Principal;
using System.Xml.Xsl;
using System.IO;
using System.Diagnostics;
using System.Configuration;



namespace SARestWebService
{
	public partial class SARestWebServiceWebImplementor
	{
		// Process fields requested and return requested fields
		private bool ProcessFields(String URI, int nClass, string sClientLoginName, string sFieldsRequested, ref XmlDocument xMainDoc, string sServerName, string sEncyName, string sWorkspace, string sTypeName, string sXSLBasePath, ref XmlNode aResultantNode)
		{
			// reduce to field requested
			ArrayList FieldsList = new ArrayList();
			// nHash groups the complex fields by search path. For example, two complex fields
			// sharing search path "Diagrams/Flows" with requested fields "@Name" and "@Id" end up
			// as one entry "@Name|@Id", which later becomes the whole field list of the recursive
			// call for that path.
			Hashtable nHash = new Hashtable();
			// An empty request returns false before anything is parsed; every other path returns
			// true, early exits included, so the result only says whether a field list was given.
			// The document is changed in place, and a non-null aResultantNode has its children
			// replaced with the filtered result, which is how a nested call hands its work back to
			// the caller's tree.
			if (sFieldsRequested.Length == 0)
			{
				return false;
			}
			// ParseFieldOption fills FieldsList with FieldRequested entries; nFieldComplex 0 marks
			// a name compared directly against element or "@attribute" names, and 1 marks a field
			// reached through a search path into related objects.
			ParseFieldOption(sFieldsRequested, ref FieldsList);
			string tmpStr;
			foreach (FieldRequested field in FieldsList)
			{
				if (field.nFieldComplex == 1)
				{
					// A Hashtable returns null for a missing key, so the first field for a path
					// starts the entry and later ones are appended after a '|' separator.
					if (nHash[field.strSearchPath] == null)
					{
						nHash[field.strSearchPath] = field.strFieldRequested;
					}
					else
					{
						tmpStr = "";
						tmpStr = (nHash[field.strSearchPath].ToString());
						nHash[field.strSearchPath] = tmpStr + "|" + field.strFieldRequested;
					}
				}
			}

			// handle image fields request separately
			string sURI;
			string sTempPath;
			XmlNodeList xTempDocs;
			XmlNode imgNode, xImage;
			// Image pseudo-attributes apply only to class 1. They are not read from the data but
			// built as URIs, which is why they are handled before the pruning pass.
			if (nClass == 1)
			{
				foreach (FieldRequested field in FieldsList)
				{
					if (field.nFieldComplex == 0)
					{
						if (field.strFieldRequested == "@_image_jpeg" || field.strFieldRequested == "@_image_png" || field.strFieldRequested == "@_image_wmf")
						{
							// The selection path is sXSLBasePath with the field text and every '/'
							// removed, searched anywhere in the document: a base path of
							// "DataFlow" gives "//DataFlow", while "Process/Flow" gives
							// "//ProcessFlow".
							sTempPath = sXSLBasePath;
							sTempPath = sTempPath.Replace(sFieldsRequested, "");
							sTempPath = sTempPath.Replace("/", "");
							sTempPath = "//" + sTempPath;
							imgNode = null;
							sURI = URI;
							xTempDocs = xMainDoc.SelectNodes(sTempPath);
							foreach (XmlNode doc in xTempDocs)
							{
								imgNode = null;
								// Nodes without an Identity child get no image attribute, because
								// the URI needs the identity value.
								xImage = doc.SelectSingleNode("Identity");
								sURI = URI;
								if (xImage != null)
								{
									if (field.strFieldRequested == "@_image_jpeg")
									{
										// Example: with request URI U, a DataFlow node whose
										// Identity is 42 gets U +
										// "/Diagrams/DataFlow/42/Image/JPEG".
										sURI = sURI + "/Diagrams/" + doc.Name + "/" + xImage.InnerXml + "/Image/JPEG";
										imgNode = xMainDoc.CreateNode(XmlNodeType.Attribute, "_image_jpeg", "");
									}
									else if (field.strFieldRequested == "@_image_png")
									{
										sURI = sURI + "/Diagrams/" + doc.Name + "/" + xImage.InnerXml + "/Image/PNG";
										imgNode = xMainDoc.CreateNode(XmlNodeType.Attribute, "_image_png", "");
									}
									else
									{
										sURI = sURI + "/Diagrams/" + doc.Name + "/" + xImage.InnerXml + "/Image/WMF";
										imgNode = xMainDoc.CreateNode(XmlNodeType.Attribute, "_image_wmf", "");
									}

									imgNode.Value = sURI;
									// SetNamedItem replaces an attribute of the same name, so the
									// image attribute is not duplicated on a node.
									doc.Attributes.SetNamedItem(imgNode);
								}
							}
						}
					}
				}
			}

			// handle remaining fields
			if (FieldsList.Count > 0)
			{
				string sXpath = string.Empty;
				string xPathPrefix = "";

				sXpath = sXSLBasePath;

				XmlNodeList xNodeList;
				XmlNode aNode = null;

				// The class picks the collection the base path is searched under: 1 Diagrams, 2
				// Symbols, 3 Definitions. Any other class uses sXSLBasePath as the XPath with an
				// empty prefix.
				if (nClass == 1)
				{
					xPathPrefix = "//Diagrams/";
					sXpath = "//Diagrams/" + sXpath;
				}
				else if (nClass == 2)
				{
					xPathPrefix = "//Symbols/";
					sXpath = "//Symbols/" + sXpath;
				}
				else if (nClass == 3)
				{
					xPathPrefix = "//Definitions/";
					sXpath = "//Definitions/" + sXpath;
				}

				xNodeList = xMainDoc.SelectNodes(sXpath);
				for (int index = 0; index < xNodeList.Count; index++)
				{
					aNode = xNodeList[index];
					// Pruning works on a standalone copy of the node, so removals do not disturb
					// the enumeration of aNode's children; the surviving children are copied back
					// after the loop.
					XmlDocument xDoc = new XmlDocument();
					xDoc.InnerXml = aNode.OuterXml;

					for (int k = 0; k < aNode.ChildNodes.Count; k++)
					{
						XmlNode childXml = aNode.ChildNodes[k];
						string fldName = childXml.Name;
						bool bfldRequested = false;

						int fldCount = FieldsList.Count;
						bfldRequested = false;
						XmlNode remNode = childXml;

						foreach (FieldRequested field in FieldsList)
						{
							if (field.nFieldComplex == 1)
							{
								// For a complex search path such as "X/Relations/Item", the
								// segment "Relations" must exist as a child of the current child
								// node, and the full path "//X/Relations/Item" is then matched
								// anywhere in the copy.
								string[] components = field.strSearchPath.Split('/');
								if (components.Count() > 1)
								{
									string sComplexXPath = "//" + field.strSearchPath;
									XmlNodeList relations = childXml.SelectNodes(components[1]);
									if (relations.Count > 0)
									{
										XmlNodeList complexNodes = null;
										complexNodes = xDoc.SelectNodes(sComplexXPath);
										for (int i = 0; i < complexNodes.Count; i++)
										{
											XmlNode aNode2 = complexNodes[i];
											// Any matched related node keeps the current child
											// from being removed by the pruning step below,
											// whatever the child's name.
											bfldRequested = true;
											XmlAttribute identityAttr = null;
											XmlAttribute classAttr = null;
											identityAttr = (XmlAttribute)aNode2.SelectSingleNode("@DDID");
											classAttr = (XmlAttribute)aNode2.SelectSingleNode("@Class");
											if (identityAttr != null)
											{
												XmlNode parentXml = aNode2.ParentNode;
												string sResult = string.Empty;
												// Each related object is fetched again by its DDID
												// so that its full property set can be filtered by
												// the fields grouped for this path in nHash.
												string sCommand = "TABULAR 1 { Select SAAllProps Where \"Identity\" = \"" + identityAttr.Value + "\" }";
												RunLibnetReport(ref sResult, sCommand, sClientLoginName, sServerName, sEncyName, sWorkspace, components[1], URI);
												if (sResult != null && sResult.Length > 0)
												{
													XmlDocument childDoc = new XmlDocument();
													childDoc.InnerXml = sResult;
													int childClass = nClass;
													if (classAttr != null)
													{
														// A Class attribute overrides the class for the
														// nested call; int.Parse throws on a non-numeric
														// value.
														childClass = int.Parse(classAttr.Value);
													}
													// The nested call filters childDoc and writes its
													// result into aNode2 through aResultantNode, so
													// aNode2, inside the copy, now holds the filtered
													// related object.
													ProcessFields(URI, childClass, sClientLoginName, nHash[field.strSearchPath].ToString(), ref childDoc, sServerName, sEncyName, sWorkspace, components[1], components[1], ref aNode2);
													if (aResultantNode != null)
													{
														// When this call is itself nested, the caller's node
														// receives the whole parent of aNode2 rather than
														// aNode2 alone. XmlElement.RemoveAll clears that
														// node's attributes as well as its children before
														// the import.
														if (remNode.ParentNode != null)
														{
															aResultantNode.RemoveAll();
															aResultantNode.AppendChild(aResultantNode.OwnerDocument.ImportNode(aNode2.ParentNode, true));
														}
													}
													if (parentXml != null)
													{
														// Removing the node and appending an imported clone
														// moves the updated node to the end of its parent.
														parentXml.RemoveChild(aNode2);
														parentXml.AppendChild(parentXml.OwnerDocument.ImportNode(aNode2, true));
													}
												}
											}
										}
									}
								}
							}
						}

						// check whether the node is a requested simple field
						foreach (FieldRequested field in FieldsList)
						{
							// Simple fields match a child by exact element name. Attribute
							// entries, which start with '@', are checked further down, and only
							// for nodes whose copy ends up empty.
							if (field.nFieldComplex == 0)
							{
								if (field.strFieldRequested == fldName)
								{
									bfldRequested = true;
									break;
								}
							}
						}
						// remove nodes that are neither on the Field list nor in the parsed complex XPath
						if (!bfldRequested)
						{
							// childXml is a child of aNode, so the path becomes "/" plus aNode's
							// name plus "/" plus the child's name, which in the copy is the root
							// followed by this child. SelectSingleNode removes the first
							// same-named child still present.
							string sChildXPath = "//" + childXml.Name;
							if (childXml.ParentNode != null)
							{
								sChildXPath = "/" + childXml.ParentNode.Name + "/" + childXml.Name;
							}

							XmlNode remNodeInDoc = xDoc.SelectSingleNode(sChildXPath);
							if (remNodeInDoc != null)
							{
								XmlNode parentNode = remNodeInDoc.ParentNode;
								parentNode.RemoveChild(remNodeInDoc);
							}
						}
					}
					// If anything survived in the copy, its children replace aNode's children in
					// the main document. aNode's own attributes stay, because only InnerXml is
					// assigned.
					if (xDoc.FirstChild != null && xDoc.FirstChild.InnerXml.Length > 0)
					{
						aNode.InnerXml = xDoc.FirstChild.InnerXml;
						if (aResultantNode != null)
						{
							aResultantNode.RemoveAll();
							foreach (XmlNode imp in xDoc.FirstChild)
							{
								aResultantNode.AppendChild(aResultantNode.OwnerDocument.ImportNode(imp, true));
							}
						}
					}
					else
					{
						// An empty copy means nothing inside the node was kept. Such a node is
						// either left as it is, when one of its attributes is requested, or
						// expanded by fetching the object behind its DDID.
						XmlAttribute identityAttr = null;
						XmlAttribute classAttr = null;
						bool bAttrRequested = false;
						foreach (XmlAttribute attr in aNode.Attributes)
						{
							string fldName = "@" + attr.Name;
							foreach (FieldRequested field in FieldsList)
							{
								if (field.nFieldComplex == 0)
								{
									if (field.strFieldRequested == fldName)
									{
										bAttrRequested = true;
									}
								}
							}
						}
						// a requested attribute keeps this node as it is; the other matched nodes still follow
						if (bAttrRequested)
						{
							continue;
						}
						identityAttr = (XmlAttribute)aNode.SelectSingleNode("@DDID");
						classAttr = (XmlAttribute)aNode.SelectSingleNode("@Class");
						if (identityAttr != null)
						{
							string sSubPath = "";
							// sSubPath drops the first two segments of the base path:
							// "DataFlow/Flows/Process/Name" gives "Process/Name". With fewer than
							// three segments the method returns true at once, which also skips the
							// nodes not yet visited in xNodeList.
							string[] components = sXSLBasePath.Split('/');
							for (int pathElement = 2; pathElement < components.Count(); pathElement++)
							{
								sSubPath = sSubPath + components[pathElement] + "/";
							}
							if (sSubPath.Length > 0)
							{
								sSubPath = sSubPath.Substring(0, sSubPath.Length - 1);
							}
							else
							{
								return true;
							}
							
							string sResult = string.Empty;
							string sCommand = "TABULAR 1 { Select SAAllProps Where \"Identity\" = \"" + identityAttr.Value + "\" }";
							// The report is named after the first segment of the base path. The
							// nested call gets the whole request again, with sXpath as its type
							// name and the shortened path as its base, and writes into aNode.
							RunLibnetReport(ref sResult, sCommand, sClientLoginName, sServerName, sEncyName, sWorkspace, components[0], URI);
							if (sResult != null && sResult.Length > 0)
							{
								XmlDocument childDoc = new XmlDocument();
								childDoc.InnerXml = sResult;
								int childClass = nClass;
								if (classAttr != null)
								{
									childClass = int.Parse(classAttr.Value);
								}
								ProcessFields(URI, childClass, sClientLoginName, sFieldsRequested, ref childDoc, sServerName, sEncyName, sWorkspace, sXpath, sSubPath, ref aNode);
								if (aResultantNode != null)
								{
									if (aNode.ParentNode != null)
									{
										aResultantNode.RemoveAll();
										aResultantNode.AppendChild(aResultantNode.OwnerDocument.ImportNode(aNode.ParentNode, true));
									}
								}
							}
						}
					}
				}
				// When the base path matched nothing, the first two segments are looked up
				// instead, and their children named by the third segment are expanded one by one
				// from their DDID.
				if (xNodeList.Count == 0)
				{
					string sSubPath = "";
					string[] components = sXSLBasePath.Split('/');
					for (int pathElement = 2; pathElement < components.Count(); pathElement++)
					{
						sSubPath = sSubPath + components[pathElement] + "/";
					}
					if (sSubPath.Length > 0)
					{
						sSubPath = sSubPath.Substring(0, sSubPath.Length - 1);
					}
					else
					{
						return true;
					}
					
					if (components.Count() >= 3)
					{
						string sXPath = "";
						sXPath = xPathPrefix + components[0] + "/" +  components[1];
						// Example: prefix "//Diagrams/" with base path "DataFlow/Flows/Process"
						// selects "//Diagrams/DataFlow/Flows" and then each Process child under
						// each match.
						xNodeList = xMainDoc.SelectNodes(sXPath);
						for (int index = 0; index < xNodeList.Count; index++)
						{
							XmlNodeList xTempNodeList = null;
							XmlNode node = null;
							XmlNode xtempnode = xNodeList[index];
							string key = "";
							xTempNodeList = xtempnode.SelectNodes(components[2]);
							for (int counter = 0; counter < xTempNodeList.Count; counter++)
							{
								XmlAttribute classAttr = null;
								node = xTempNodeList[counter];
								string strSearchPath = xPathPrefix + sSubPath;
								// GetNamedItem returns null for a node without a DDID attribute,
								// and reading Value then throws a NullReferenceException.
								key = node.Attributes.GetNamedItem("DDID").Value;
								classAttr = (XmlAttribute)node.Attributes.GetNamedItem("Class");
								string sResult = string.Empty;
								string sCommand = "TABULAR 1 { Select SAAllProps Where Identity =" + key + "}";
								RunLibnetReport(ref sResult, sCommand, sClientLoginName, sServerName, sEncyName, sWorkspace, components[0], URI);
								if (sResult != null && sResult.Length > 0)
								{
									XmlDocument xDoc = new XmlDocument();
									xDoc.InnerXml = sResult;
									int childClass = nClass;
									if (classAttr != null)
									{
										childClass = int.Parse(classAttr.Value);
									}
									// node is passed as the resultant node, so the filtered object
									// is written straight into the main document.
									ProcessFields(URI, childClass, sClientLoginName, sFieldsRequested, ref xDoc, sServerName, sEncyName, sWorkspace, sXpath, sSubPath, ref node);
								}
							}
						}
					}
				}
			}
			if (FieldsList.Count > 0)
			{
				FieldsList.Clear();
				FieldsList = null;
			}
			if (nHash != null)
			{
				nHash.Clear();
				nHash = null;
			}
			return true;
		}
		private string CleanupName(string sName)
		{
			// Delegates to RestXslExtension.CleanupName and creates one instance per call;
			// RestoreName below follows the same pattern with RestXslExtension.RestoreName.
			string retVal = sName;
			RestXslExtension aXSlExtensionObj = new RestXslExtension();
			if (aXSlExtensionObj != null)
			{
				retVal = aXSlExtensionObj.CleanupName(sName);
				aXSlExtensionObj = null;
			}
			return retVal;
		}
		private string RestoreName(string sName)
		{
			string retVal = sName;
			RestXslExtension aXSlExtensionObj = new RestXslExtension();
			if (aXSlExtensionObj != null)
			{
				retVal = aXSlExtensionObj.RestoreName(sName);
				aXSlExtensionObj = null;
			}
			return retVal;
		}
		private string GetFullSQLInstanceName(string sservername)
		{
			// A '+' separates host and instance, so "DB01+SQLEXP" becomes "DB01\SQLEXP", with only
			// the first '+' replaced. Without a '+', the name gets the local machine name as a
			// prefix when m_bAddMachineName is set, and is otherwise returned unchanged.
			int pos;
			string retVal = sservername;
			pos = sservername.IndexOf('+');
			if (pos == -1)
			{
				if (SARestWebServiceEntryPoint.m_bAddMachineName == true)
				{
					retVal = Environment.MachineName + "\\" + sservername;
				}
			}
			else
			{
				retVal = sservername.Substring(0, pos) + "\\" + sservername.Substring(pos + 1, sservername.Length - pos - 1);
			}
			return retVal;
		}
		private ArrayList GetEnycListForGivenSQLServerInst(Int64 lEncyType, string sServer, string sAuthUser)
		{
			// The list stays null unless the server reports at least one database. A server with
			// databases but none qualifying gives an empty list instead.
			ArrayList lenycList = null;
			try
			{
				string sConnectionString = string.Empty;
				string sqlInstanceName = string.Empty;
				string sqlUser = "";
				string sqlPassword = "";
				string sQuery = "";
				System.Data.Common.DbConnection dbConn = null;
				System.Data.Common.DbCommand dbCommand;
				SQLDMO.SQLServer2 sqlServer;
				Boolean bIntegrated = false;
				// SQL-DMO connects with the user and password from the configured
				// connection-string entries when both are non-empty, and with integrated security
				// otherwise. The SqlConnection further down uses the string from
				// SetupConnectionString instead.
				sqlInstanceName = GetFullSQLInstanceName(sServer);
				ArrayList sqlDatabasesList = new ArrayList();
				SetupConnectionString(ref sConnectionString, sServer, sAuthUser, ref bIntegrated);
				sqlServer = new SQLDMO.SQLServer2Class();
				sqlServer.Name = sqlInstanceName;
				sqlUser = System.Configuration.ConfigurationManager.ConnectionStrings[SARestWebServiceEntryPoint.STR_CONFIG_DBUSER].ConnectionString;
				sqlPassword = System.Configuration.ConfigurationManager.ConnectionStrings[SARestWebServiceEntryPoint.STR_CONFIG_DBPASSWORD].ConnectionString;
				if (sqlUser.Length != 0 && sqlPassword.Length != 0)
				{
					sqlServer.LoginSecure = false;
					sqlServer.Connect(sqlInstanceName, sqlUser, sqlPassword);
				}
				else
				{
					sqlServer.LoginSecure = true;
					sqlServer.Connect(sqlInstanceName, null, null);
				}
				if (sqlServer.Databases != null)
				{
					if (sqlServer.Databases.Count > 0)
					{
						lenycList = new ArrayList();
						SQLDMO.Database database;
						SQLDMO.Tables tables;
						try
						{
							// A database counts as a candidate when it has a table named exactly
							// SAProperties. An exception while walking databases or tables stops
							// the walk but keeps the candidates found so far.
							foreach (SQLDMO.Database obj in sqlServer.Databases)
							{
								database = obj;
								tables = database.Tables;
								foreach (SQLDMO.Table table in tables)
								{
									if (table.Name == "SAProperties")
									{
										sqlDatabasesList.Add(database.Name);
										break;
									}
								}
							}
						}
						catch (Exception)
						{
						}
						if (sqlDatabasesList.Count > 0)
						{
							dbConn = new SqlConnection(sConnectionString);
							dbConn.Open();
							// One connection is reused and switched to each candidate in turn.
							// Convert.ToString turns a missing row (null) or DBNull into an empty
							// string, so only a stored value of exactly "1" adds the database.
							foreach (string dbname in sqlDatabasesList)
							{
								dbConn.ChangeDatabase(dbname);
								sQuery = "SELECT Value From [SAProperties] WHERE (Name = 'OptimizedXTReaderEnabled')";
								dbCommand = dbConn.CreateCommand();
								dbCommand.CommandText = sQuery;
								string sResult = System.Convert.ToString(dbCommand.ExecuteScalar());
								if (sResult == "1")
								{
									lenycList.Add(dbname);
								}
							}
							if (dbConn != null)
							{
								dbConn.Close();
							}
							dbConn = null;
						}
					}
				}
				sqlServer.DisConnect();
			}
			catch (Exception ex)
			{
				// Errors are written to the console and then rethrown to the caller.
				Console.WriteLine(ex.ToString());
				throw ex;
			}
			return lenycList;
		}
		private bool SplitMinorTypes(string sFields, ArrayList MinorTypeList)
		{
			// Takes the parenthesised field part, drops its leading character and splits the rest
			// on ")|" into one piece per type. For example, "(DataFlow/(@Name)|Process/(@Id))"
			// yields the pieces "DataFlow/(@Name" and "Process/(@Id))".
			string sField = sFields.Substring(1);
			string[] split_by_open = null;
			split_by_open = sField.Split(new string[] { ")|" }, System.StringSplitOptions.None); ;
			int len = split_by_open.Count();
			for (int index = 0; index < len; index++)
			{
				bool bfound = false;
				MultipleDefinition aMinorType = null;
				string tempField = split_by_open[index];
				string strTypeName = "";
				string strFieldToBeRequested = "";
				string sSearchXpath = "";
				int pos, pos1;
				// For "DataFlow/(@Name", the text before '(' is the type ("DataFlow/", trimmed to
				// "DataFlow"), the text from '(' on is the field list ("(@Name"), and the text
				// before the first '/' is the key ("DataFlow"). A piece without '/' gets an empty
				// key.
				pos = tempField.IndexOf('(');
				pos1 = tempField.IndexOf('/');
				if (pos >= 0)
				{
					strTypeName = tempField.Substring(0, pos);
					strFieldToBeRequested = tempField.Substring(pos);
				}
				else
				{
					strTypeName = tempField;
				}
				if (pos1 >= 0)
				{
					sSearchXpath = tempField.Substring(0, pos1);
				}
				if (strTypeName.EndsWith("/"))
				{
					strTypeName = strTypeName.Substring(0, strTypeName.Length - 1);
				}
				// Pieces with the same key are merged into one entry by appending "|" and their
				// field list, so only one report runs per key later. A new entry keeps the search
				// path of the piece that created it.
				for (int matchingTypes = 0; matchingTypes < MinorTypeList.Count; matchingTypes++)
				{
					MultipleDefinition multiple = (MultipleDefinition)MinorTypeList[matchingTypes];
					if (multiple.strMinorTypeName == sSearchXpath)
					{
						bfound = true;
						multiple.strFieldRequested = multiple.strFieldRequested + "|" + strFieldToBeRequested;
					}
				}
				if (!bfound)
				{
					aMinorType = new MultipleDefinition();
					aMinorType.strMinorTypeName = sSearchXpath;
					aMinorType.strFieldRequested = strFieldToBeRequested;
					aMinorType.strSearchpath = strTypeName;
					MinorTypeList.Add(aMinorType);
				}
			}
			return true;
		}
		private void CreateAttribute(XmlNode aNode, string AttrName, string AttrValue)
		{
			XmlAttribute attr = null;
			// Name Attribute
			attr = aNode.OwnerDocument.CreateAttribute(AttrName);
			if (attr != null)
			{
				attr.Value = AttrValue;
				// XmlAttributeCollection.Append removes any attribute of the same name before
				// adding the new one.
				aNode.Attributes.Append(attr);
			}
		}
		private Message HandleEncyclopediaWorkspaceFields(string sClientLoginName, string sServerName, string sEncyName, string sWorkspace, string sFields)
		{
			// A null return tells ExtractFieldsFromQuery that this was not an encyclopedia-name or
			// workspace request and must be answered by running reports.
			Message retVal = null;
			bool bDefinition = false;
			bool bDiagram = false;
			bool bWorkspace = false;
			System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
			// Only this exact string gets the name-only answer, an Encyclopedia element with a
			// name attribute. Variants that carry more fields go on to the prefix stripping in
			// ExtractFieldsFromQuery.
			if (sFields == "Encyclopedia/(@name)")
			{
				XmlElement encyElement = xDoc.CreateElement("Encyclopedia");
				encyElement.SetAttribute("name", sEncyName);
				xDoc.AppendChild(encyElement);
				System.Xml.XmlNodeReader nodeReader = new System.Xml.XmlNodeReader(xDoc.DocumentElement);
				retVal = Message.CreateMessage(MessageVersion.None, "*",
				nodeReader);
				return retVal;
			}
			// These are containment tests, not prefix tests: a path that names Definitions or
			// Diagrams anywhere skips the workspace answer.
			bDefinition = sFields.Contains("Encyclopedia/Definitions");
			bDiagram = sFields.Contains("Encyclopedia/Diagrams");
			bWorkspace = sFields.Contains("Encyclopedia/Workspace");

			if (bDefinition == false && bDiagram == false)
			{
				// if neither diagram nor definitions are requested
				// handle workspaces case
				if (bWorkspace == true)
				{
					// Handle Workspace Requested
					XmlNode encyNode = null;
					XmlNode workspaceNode = null;
					Hashtable nHash = new Hashtable();
					encyNode = xDoc.CreateElement("Encyclopedia");
					workspaceNode = xDoc.CreateElement("Workspace");
					// The hash must end up holding the Name, Baseline, Description and Path keys;
					// a missing key makes ToString throw a NullReferenceException.
					GetWorkspaceInformation(sClientLoginName, sServerName, sEncyName, sWorkspace, nHash);
					CreateAttribute(encyNode, "name", sEncyName);
					CreateAttribute(workspaceNode, "Name", nHash["Name"].ToString());
					// ID repeats the requested workspace identifier rather than a value taken from
					// the hash.
					CreateAttribute(workspaceNode, "ID", sWorkspace);
					CreateAttribute(workspaceNode, "Baseline", nHash["Baseline"].ToString());
					CreateAttribute(workspaceNode, "Description", nHash["Description"].ToString());
					CreateAttribute(workspaceNode, "Path", nHash["Path"].ToString());
					encyNode.AppendChild(workspaceNode);
					// encyNode was created but never attached, so assigning its markup to InnerXml
					// makes it the document element that the reader below wraps.
					xDoc.InnerXml = encyNode.OuterXml;
					nHash.Clear();
					nHash = null;
					System.Xml.XmlNodeReader nodeReader = new System.Xml.XmlNodeReader(xDoc.DocumentElement);
					retVal = Message.CreateMessage(MessageVersion.None, "*",
					nodeReader);
					return retVal;
				}
			}
			return retVal;
		}
		
		/// <summary>
		/// Segment 1 of the type path picks the collection and segment 2 the type used in the
		/// report filter. Segment 3 is compared with "Symbols", and segments 4 to 6 are passed to
		/// the symbol handlers. Any depth of three or more sets bOptimize, which adds the type
		/// filter to the report.
		/// </summary>
		private Message ExtractFieldsFromQuery(string sURI, string sClientLoginName, string sServerName, string sEncyName, string sWorkspace, string sFields)
		{
			XmlDocument xDoc = new XmlDocument();
			string sSearchPath = "";
			string sSubTypeFields = string.Empty;
			string sTypeName = "";
			string sResult = "";
			string strMinorTypeName = "";
			string sstatement;
			int nFld1Pos = -1, nFld2Pos = -1;
			bool bOptimize = false;
			string[] fldStrings = null;
			int nClassId = 0;
			string strMinorDiagramAttrName = "";
			string strMinorDiagramAttr = "";
			string strMinorSymbolAttrName = "";
			string strMinorSymbolAttrValue = "";
			string strSubType = "";
			string strSubTypeAttr = "";
			ArrayList MinorTypeList = new ArrayList();
			string strTempSymbolLabel = "";
			Message retVal = HandleEncyclopediaWorkspaceFields(sClientLoginName, sServerName, sEncyName, sWorkspace, sFields);
			if (retVal != null)
			{
				return retVal;
			}
			if (sFields != null)
			{
				// Example: "Encyclopedia/(@name|Diagrams/DataFlow)" becomes
				// "Encyclopedia/Diagrams/DataFlow)" after the first replace, and dropping the last
				// character removes the closing parenthesis.
				if (sFields.StartsWith("Encyclopedia/(@name"))
				{
					sFields = sFields.Replace("Encyclopedia/(@name|", "Encyclopedia/");
					sFields = sFields.Replace("Encyclopedia/(@name", "Encyclopedia/");
					sFields = sFields.Substring(0, sFields.Length - 1);
				}
			}
			if (sFields != null)
			{
				// Splits at the first '(': "Encyclopedia/Diagrams/DataFlow(@Name)" gives the type
				// path "Encyclopedia/Diagrams/DataFlow" and the field part "(@Name)". A '(' at
				// position 0 is not a split, so the whole string becomes the type path.
				nFld1Pos = sFields.IndexOf('(');
				if (nFld1Pos > 0)
				{
					sTypeName = sFields.Substring(0, nFld1Pos);
					sSubTypeFields = sFields.Substring(nFld1Pos);
				}
				else
				{
					sTypeName = sFields;
				}
				if (sTypeName.EndsWith("/"))
				{
					sTypeName = sTypeName.Substring(0, sTypeName.Length - 1);
				}
			}
			string sTempTypeName = sTypeName;

			fldStrings = sTempTypeName.Split('/');
			nFld2Pos = fldStrings.Count();
			int pathCounter = nFld2Pos;
			switch (pathCounter)
			{
				case 0:
					strMinorTypeName = strMinorDiagramAttrName = "";
					bOptimize = false;
					break;
				case 1:
					strMinorTypeName = strMinorDiagramAttrName = "";
					bOptimize = false;
					break;
				case 2:
					strMinorTypeName = fldStrings[1];

					// check if it is multiple diagram case
					if (sFields.IndexOf('|') > 0)
					{
						SplitMinorTypes(sSubTypeFields, MinorTypeList);
					}
					strMinorDiagramAttrName = "";
					bOptimize = false;
					break;
				case 3:
					strMinorTypeName = fldStrings[1];
					strMinorDiagramAttrName = fldStrings[2];
					sSearchPath = strMinorDiagramAttrName;
					bOptimize = true;
					break;
				case 4:
					strMinorTypeName = fldStrings[1];
					strMinorDiagramAttrName = fldStrings[2];
					strSubType = fldStrings[3];
					bOptimize = true;
					break;
				case 5:
					strMinorTypeName = fldStrings[1];
					strMinorDiagramAttrName = fldStrings[2];
					strSubType = fldStrings[3];
					strMinorSymbolAttrName = fldStrings[4];
					bOptimize = true;
					break;
				default:
					strMinorTypeName = fldStrings[1];
					strMinorDiagramAttrName = fldStrings[2];
					strSubType = fldStrings[3];
					strMinorSymbolAttrName = fldStrings[4];
					strMinorSymbolAttrValue= fldStrings[5];
					if (nFld2Pos > 6)
					{
						strSubTypeAttr = fldStrings[6];
					}
					bOptimize = true;
					break;
			}


			if (strMinorTypeName == "Diagrams")
			{
				nClassId = 1;
				if (strMinorDiagramAttrName != "")
				{
					// sSearchPath becomes the type path from the first occurrence of the type name
					// onward: "Encyclopedia/Diagrams/DataFlow/Symbols" gives "DataFlow/Symbols".
					nFld1Pos = sTypeName.IndexOf(strMinorDiagramAttrName, 0);
					sSearchPath = sTypeName.Substring(nFld1Pos);
				}
				// Only diagrams set the symbol label, so the symbol step below can only apply to
				// class 1.
				strTempSymbolLabel = "Symbols";
			}
			else if (strMinorTypeName == "Definitions")
			{
				nClassId = 3;
				if (strMinorDiagramAttrName != "")
				{
					nFld1Pos = sTypeName.IndexOf(strMinorDiagramAttrName, 0);
					sSearchPath = sTypeName.Substring(nFld1Pos);
				}
			}
			else
			{
				// Any other collection gets class -1, which skips every report and filter step, so
				// the reply is always the no-data message.
				nClassId = -1;
				strMinorDiagramAttrName = "";
				sSearchPath = "";
				sSubTypeFields = "";
			}
			// When the type comes inside the field part, it is pulled out. For
			// "Encyclopedia/Diagrams/(DataFlow/(@Name))", the field part "(DataFlow/(@Name))"
			// yields the type "DataFlow", the replaces leave "((@Name))", and trimming the outer
			// pair gives "(@Name)".
			if (strMinorDiagramAttrName.Length == 0 & MinorTypeList.Count == 0 && sSubTypeFields.Length > 0)
			{
				string inputString = sSubTypeFields;
				long index = sSubTypeFields.IndexOf("(", 0);
				if (index == 0)
				{
					string[] inputstrArray = inputString.Split('/');
					int ncount = inputstrArray.Count();
					string strType = inputstrArray[0];
					strType = strType.Replace("(", "");
					strType = strType.Replace(")", "");
					if (strType.Length > 0)
					{
						strMinorDiagramAttrName = strType;
						bOptimize = true;
						sSubTypeFields = sSubTypeFields.Replace(strMinorDiagramAttrName + "/", "");
						sSubTypeFields = sSubTypeFields.Replace(strMinorDiagramAttrName, "");
						if (inputstrArray[0].StartsWith("("))
						{
							sSubTypeFields = sSubTypeFields.Substring(1, sSubTypeFields.Length - 2);
						}
						sSearchPath = strMinorDiagramAttrName;
					}
				}
			}
			if (nClassId == 1 || nClassId==2 || nClassId == 3)
			{
				// classId 1 is a diagram
				if (MinorTypeList.Count == 0)
				{
					strMinorDiagramAttr = RestoreName(strMinorDiagramAttrName);
					if (bOptimize)
					{
						// With a type, the report is limited to class and type, with the type
						// compared under IGNORECASE; without one, every object of the class is
						// returned. The type name passes through RestoreName and
						// CheckReportLiteral before it goes into the quoted literal.
						sstatement = "TABULAR 1 { Select SAAllProps Where \"Class Number\" =" + nClassId + " Where \"Type\" = \"" + CheckReportLiteral(strMinorDiagramAttr) + "\" IGNORECASE }";
					}
					else
					{
						sstatement = "TABULAR 1 { Select SAAllProps Where \"Class Number\" =" + nClassId + "}";
					}
					RunLibnetReport(ref sResult, sstatement, sClientLoginName, sServerName, sEncyName, sWorkspace, strMinorDiagramAttrName, sURI );
					if (sResult != null && sResult.Length > 0)
					{
						xDoc.InnerXml = sResult;
					}
				}
				else
				{
					// multiple types given, query those individually
					for (int minorTypeIndex = 0; minorTypeIndex < MinorTypeList.Count; minorTypeIndex++)
					{
						MultipleDefinition minorType = (MultipleDefinition)MinorTypeList[minorTypeIndex];
						strMinorDiagramAttrName = minorType.strMinorTypeName;
						strMinorDiagramAttr = RestoreName(strMinorDiagramAttrName);
						sstatement = "TABULAR 1 { Select SAAllProps Where \"Class Number\" =" + nClassId + " Where \"Type\" = \"" + CheckReportLiteral(strMinorDiagramAttr) + "\" IGNORECASE }";
						RunLibnetReport(ref sResult, sstatement, sClientLoginName, sServerName, sEncyName, sWorkspace, strMinorDiagramAttrName, sURI);
						// The first non-empty result becomes the document. Each later result only
						// contributes the children of its Definitions and Diagrams collections,
						// appended to the same collections in the first document, so a collection
						// missing from the first result is dropped.
						if (sResult != null && sResult.Length > 0 && xDoc.InnerXml.Length == 0)
						{
							xDoc.InnerXml = sResult;
							continue;
						}
						else if(sResult.Length > 0)
						{
							XmlDocument tempDoc=new XmlDocument();
							tempDoc.LoadXml(sResult);
							// append
							XmlNode tempNode = tempDoc.SelectSingleNode("//Encyclopedia/Definitions");
							XmlNode parentNode = xDoc.SelectSingleNode("//Encyclopedia/Definitions");
							if (tempNode != null && parentNode != null)
							{
								parentNode.InnerXml = parentNode.InnerXml + tempNode.InnerXml;
							}

							tempNode = tempDoc.SelectSingleNode("//Encyclopedia/Diagrams");
							parentNode = xDoc.SelectSingleNode("//Encyclopedia/Diagrams");
							if (tempNode != null && parentNode != null)
							{
								parentNode.InnerXml = parentNode.InnerXml + tempNode.InnerXml;
							}
						}
					}
				}
				
			}
			// Symbols are added when the subtype segment is "Symbols" or the field part mentions
			// Symbols, and only for class 1 with a non-empty result.
			if (strSubType == strTempSymbolLabel || sSubTypeFields.Contains("Symbols"))
			{
				if (nClassId == 1 && sResult.Length > 0)
				{
					string sXpath = "";
					sXpath = "//Diagrams/" + strMinorDiagramAttrName;
					XmlNode aNode = xDoc.FirstChild;
					// An XPath starting with "//" searches the whole document whatever the context
					// node is, so every diagram of the requested type is found.
					XmlNodeList diagramNodes = aNode.SelectNodes(sXpath);
					strMinorDiagramAttr = RestoreName(strMinorDiagramAttrName);
					foreach (XmlNode mainNode in diagramNodes)
					{
						XmlNode sym;
						string key = "";
						string sSymbolResult = string.Empty;
						XmlNode xtempNode = mainNode.SelectSingleNode("Identity");
						if (xtempNode != null)
						{
							key = xtempNode.InnerXml;
							// This joined report selects class-2 objects linked by "contained in"
							// to the class-1 object with this identity.
							sstatement = "TABULAR 1 { Select SAAllProps Where Class = 2 JOIN Where RELATION = \"contained in\" JOIN Where Class = 1 Where Identity =" + key + "}";
							RunLibnetReport(ref sSymbolResult, sstatement, sClientLoginName, sServerName, sEncyName, sWorkspace, strMinorDiagramAttrName, sURI);
							if (sSymbolResult != null && sSymbolResult.Length > 0)
							{
								// A Symbols element is added only when the report returned data.
								// The first handler is called when a symbol attribute name was
								// given and receives it with the value; the other receives only
								// the value.
								sym = xDoc.CreateElement(strTempSymbolLabel);
								mainNode.AppendChild(sym);
								if (strMinorSymbolAttrName != "")
								{
									HandleSpecificSymbolFieldRelation(sURI, sClientLoginName, sServerName, sEncyName, sWorkspace, sSubTypeFields, sSymbolResult, strMinorDiagramAttrName, strMinorSymbolAttrValue, strMinorSymbolAttrName, ref sym, strSubTypeAttr);
								}
								else
								{
									if (sSymbolResult.Length > 0)
									{
										HandleAllSymbolFieldRelation(sURI, sClientLoginName, sServerName, sEncyName, sWorkspace, sSubTypeFields, sSymbolResult, strMinorDiagramAttrName, strMinorSymbolAttrValue, ref sym, strSubTypeAttr);
									}
								}
							}
						}
					}
				}
			}
			if(nClassId==1 && sResult.Length > 0)
			{
				// After the diagram relations are added, the type name used for filtering switches
				// to the symbol attribute segment when one was given, and is cleared otherwise.
				HandleDiagramFieldRelation(sURI, sClientLoginName, sServerName, sEncyName, sWorkspace, xDoc, sSubTypeFields, strSubType, strMinorDiagramAttrName,nClassId,strMinorSymbolAttrName );
				if (strMinorSymbolAttrName != "")
				{
					strMinorDiagramAttrName = strMinorSymbolAttrName;
				}
				else
				{
					bOptimize = false;
					strMinorDiagramAttrName = "";
				}
			}
		
			// further filter all other fields if we are handling sub types
			if (sSubTypeFields.Length > 0)
			{
				// Filtering runs once on the whole document, or once per listed type with that
				// type's field list and search path. resultantNode stays null, so the results
				// remain in xDoc.
				XmlNode resultantNode =null;
				if (MinorTypeList.Count == 0)
				{
					ProcessFields(sURI, nClassId, sClientLoginName, sSubTypeFields, ref xDoc, sServerName, sEncyName, sWorkspace, strMinorDiagramAttrName, sSearchPath, ref resultantNode);
				}
				else
				{
					for (int minorTypeIndex = 0; minorTypeIndex < MinorTypeList.Count; minorTypeIndex++)
					{
						MultipleDefinition minorType = (MultipleDefinition)MinorTypeList[minorTypeIndex];
						strMinorDiagramAttrName = minorType.strMinorTypeName;
						sSearchPath = minorType.strSearchpath;
						sSubTypeFields = minorType.strFieldRequested;
						ProcessFields(sURI, nClassId, sClientLoginName, sSubTypeFields, ref xDoc, sServerName, sEncyName, sWorkspace, strMinorDiagramAttrName, sSearchPath, ref resultantNode);
					}
				}
			}
			// A document element with at least one child becomes the message body; otherwise the
			// body is the plain no-data string.
			if (xDoc!=null && xDoc.DocumentElement!=null && xDoc.DocumentElement.ChildNodes!=null && xDoc.DocumentElement.ChildNodes.Count >0)
			{
				System.Xml.XmlNodeReader nodeReader = new System.Xml.XmlNodeReader(xDoc.DocumentElement);
				retVal = Message.CreateMessage(MessageVersion.None, "*",
				nodeReader);
				return retVal;
			}
			else
			{
				retVal = Message.CreateMessage(MessageVersion.None, "*",
				"No Data Matches specified condition");
				return retVal;
			}
		}
	}
}
