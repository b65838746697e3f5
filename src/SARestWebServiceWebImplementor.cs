/*
 * Exposes SQL Server data as a WCF REST hierarchy that a client walks by following links: the
 * root, the list of SQL Server instances, the encyclopedias on an instance, the workspaces of an
 * encyclopedia, the major types of a workspace, and the definition minor types. Each data endpoint
 * builds a whole XML document in a MemoryStream through an XmlDictionaryWriter, rewinds the stream
 * and wraps a reader over it in a Message. A request whose "metadata" query value is "schema" gets
 * an XSD describing the document instead of the data. Each data element carries an href one level
 * deeper, built from GetBaseURIForRestService plus the path segments of the current request. Every
 * endpoint runs with impersonation required and passes the caller's identity name to the helpers;
 * exceptions caught here become a reply whose body is the exception text.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections;
using System.ServiceProcess;
using System.Security.Principal;
using System.Security.Cryptography;
using System.ServiceModel.Web;
using System.ServiceModel;
using System.ServiceModel.Channels; // For Message
using System.Runtime.Serialization.Json;
using SQLDMO;
using System.Net;
using System.Collections.Generic;

using System.Configuration.Install;
using System.Data.Odbc;
using SARestWebService;

namespace SARestWebService
{
	[ServiceContract()]
	public partial class SARestWebServiceWebImplementor
	{
		private void LogMessage(string sMessage)
		{
		}
		public void Dispose()
		{
		}
		#region Root End point

		/// <summary>
		/// Answers GET on the base address with the plain text body "call Root", one custom header
		/// and status 400; the incoming msg parameter is not read.
		/// </summary>
		[OperationContract()]
		[WebGet(UriTemplate = "/")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message Root(Message msg)
		{
			// Gives access to the HTTP response of the current call, so headers and status set on
			// it apply to the reply returned below.
			WebOperationContext wc = WebOperationContext.Current;
			Message replyMessage =
				Message.CreateMessage(
				MessageVersion.None, "*",
					"call Root");

			// Set the status and header of the response message
			OutgoingWebResponseContext ctx = wc.OutgoingResponse;
			// The header is added to the response context, not to the Message, so it travels as an
			// HTTP header.
			ctx.Headers.Add("CustomHeader", "Value");

			// Because the status is BadRequest, a client calling the bare root receives 400
			// together with the text body.
			wc.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;

			return replyMessage;
		}



		#endregion

		#region Service End points

		/// <summary>
		/// To get list of available/registered SQL Server instance for a given machine
		/// </summary>
		/// <returns></returns>
		[OperationContract()]
		[WebGet(UriTemplate = "/SQL")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message GetSQLServers()
		{

			// GET /SQL: returns either an XSD, or a <SQL> root holding one <server> element per
			// SQL Server instance found, each with a name and an href to that instance's
			// encyclopedia list.
			WebOperationContext wc = WebOperationContext.Current;
			// The caller's identity name is forwarded to the helper; it is read here so every
			// branch below uses the same value.
			string sAuthUser = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

			Message replyMessage;
			try
			{
				// sUri is the base address plus "/SQL"; it is the schema's target and default
				// namespace, and the prefix of each server href.
				string sUri = GetBaseURIForRestService();
				sUri += "/SQL";

				// The document is built entirely in memory; nothing reaches the client until the
				// Message is created from this stream.
				MemoryStream ms = new MemoryStream();
				XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(ms);
				writer.WriteStartDocument();
				// Only the exact value "schema" selects the schema; any other value, or no
				// "metadata" query, produces the data document.
				if (sGetQuery("metadata") == "schema")
				{
					// The "xs:" prefix is part of the literal element names; the matching xmlns
					// declaration is written a few steps below. The schema defines element SQL of
					// type servers, a sequence of zero or more server elements, each with href and
					// name attributes.
					writer.WriteStartElement("xs:schema");
					writer.WriteAttributeString("elementFormDefault", "qualified");
					writer.WriteAttributeString("targetNamespace", sUri);
					writer.WriteXmlnsAttribute("", sUri);
					writer.WriteXmlnsAttribute("xs", "http://www.w3.org/2001/XMLSchema");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "SQL");
					writer.WriteAttributeString("type", "servers");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "servers");
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "server");
					writer.WriteAttributeString("type", "server");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "unbounded");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "server");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "href");
					writer.WriteAttributeString("type", "xs:anyURI");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				else
				{
					writer.WriteStartElement("SQL");

					// The queue holds unique names with local instances ahead of network ones, so
					// the list keeps that order.
					Queue qServerNames = GetSQLServerInstances(1, sAuthUser);
					while (qServerNames.Count > 0)
					{
						string sServer = qServerNames.Dequeue().ToString();
						string sHrefSvr = sServer;
						writer.WriteStartElement("server");
						// Only the href is changed: a backslash in an instance name becomes '+',
						// so "HOST\INST" links to ".../SQL/HOST+INST" while the name attribute
						// keeps "HOST\INST".
						sHrefSvr = sHrefSvr.Replace("\\", "+");
						writer.WriteAttributeString("name", sServer);
						writer.WriteAttributeString("href", sUri + "/" + sHrefSvr);
						writer.WriteEndElement();
					}
					writer.WriteEndElement();
				}
				// WriteEndDocument closes any still-open elements, and Flush pushes the writer's
				// buffered bytes into ms; without the flush the reader could see a truncated
				// document.
				writer.WriteEndDocument();
				writer.Flush();
				// Rewinding is required because the writer left the position at the end; a reader
				// created without it would find no content.
				ms.Position=0;
				// Forces a full garbage collection before the reply is created; this runs on every
				// successful request.
				GC.Collect();

				// Max quotas lift the reader's size and depth limits, so a long server list is not
				// rejected while WCF reads the body.
				XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max);

				// The Message reads from ms when WCF writes the reply, so the stream is not
				// disposed here.
				replyMessage =
					Message.CreateMessage(
					MessageVersion.None, "*", reader);
			}
			catch (Exception ex)
			{
				// No status code is set here, so the error text goes out with whatever status the
				// response already carries.
				replyMessage =
					Message.CreateMessage(
					MessageVersion.None, "*", ex.Message);
			}
			return replyMessage;
		}

		/// <summary>
		/// Merges locally installed instances from SQL-DMO's SQLServer2 with servers found on the
		/// network by SQL-DMO's Application, skipping empty names and duplicates. On success it
		/// returns a non-null queue, possibly empty; on any error it rethrows.
		/// </summary>
		private Queue GetSQLServerInstances(long lEncyType, string sAuthUser)
		{
			Queue qServerNames = null;
			try
			{
				qServerNames = new Queue();
				SQLServer2 server = new SQLServer2Class();
				NameList sqlInsNames = server.ListInstalledInstances("");
				if (sqlInsNames != null)
				{
					// SQL-DMO NameList items are indexed from 1, so the loop runs from 1 through
					// Count inclusive.
					for (int i = 1; i <= sqlInsNames.Count; i++)
					{
						if (sqlInsNames.Item(i).Length > 0)
						{
							string insName=sqlInsNames.Item(i);
							// Queue.Contains is a linear, case-sensitive search, so a name
							// reported twice is queued once, but names differing only in case both
							// stay.
							if (!qServerNames.Contains(insName))
								qServerNames.Enqueue(sqlInsNames.Item(i));
						}
					}
				}

				// Find remote servers
				Application app = new ApplicationClass();
				// The network list can repeat instances already found locally; the checks below
				// drop those repeats.
				NameList remSvrs = app.ListAvailableSQLServers();
				if (remSvrs != null)
				{
					// This loop counts from 0 and reads Item(i + 1), covering the same 1-based
					// range as the loop above.
					for (int i = 0; i < remSvrs.Count; i++)
					{
						string svrName = remSvrs.Item(i + 1);
						// "(local)" is excluded by exact, case-sensitive match, together with
						// empty names and names already queued.
						if ((svrName.Length > 0)
							&& (svrName.CompareTo("(local)") != 0)
							&& (!qServerNames.Contains(svrName))
							)
							qServerNames.Enqueue(svrName);
					}
				}
			}
			catch (Exception ex)
			{
				// The exception text is written to the console and the exception rethrown, so the
				// endpoint's own catch turns its message into the reply.
				Console.WriteLine(ex.ToString());
				throw ex;
			}
			return qServerNames;
		}


		/// <summary>
		/// End point to get all the encyclopedia from a given server 
		/// </summary>
		/// <param name="sServerName"></param>
		/// <returns></returns>
		[OperationContract()]
		[WebGet(UriTemplate = "/SQL/{sServerName}")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message GetEncyclopediasForGivenSQLServerInstance(string sServerName)
		{

			// GET /SQL/{sServerName}: sServerName arrives in href form, with '+' where the
			// instance name had a backslash.
			WebOperationContext wc = WebOperationContext.Current;
			string sAuthUser = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
			Message replyMessage;
			try
			{
				string sUri = GetBaseURIForRestService();
				// The segment is appended as received, '+' included, so encyclopedia hrefs stay in
				// the same form and route back through the same server segment.
				sUri = sUri + "/SQL/" + sServerName;
				MemoryStream ms = new MemoryStream();
				XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(ms);
				writer.WriteStartDocument();
				// In the schema the root element is named after the full server segment, with type
				// encys, a sequence of zero or more ency elements each having href and name.
				if (sGetQuery("metadata") == "schema")
				{
					writer.WriteStartElement("xs:schema");
					writer.WriteAttributeString("elementFormDefault", "qualified");
					writer.WriteAttributeString("targetNamespace", sUri);
					writer.WriteXmlnsAttribute("", sUri);
					writer.WriteXmlnsAttribute("xs", "http://www.w3.org/2001/XMLSchema");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", sServerName);
					writer.WriteAttributeString("type", "encys");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "encys");
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "ency");
					writer.WriteAttributeString("type", "ency");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "unbounded");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "ency");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "href");
					writer.WriteAttributeString("type", "xs:anyURI");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				else
				{
					// Data is written only when sGetQuery returns null for "fields"; if a fields
					// value is present, no element at all is written into the document.
					string sFields = sGetQuery("fields");
					if (sFields == null)
					{
						string svrName = sServerName;
						// The root element is named after the part following the first '+':
						// "HOST+INST" has '+' at index 4 and length 9, so Substring(5, 4) gives
						// "INST"; a segment with no '+' is used whole.
						int iindex = sServerName.IndexOf('+');
						if (iindex != -1)
						{
							svrName = sServerName.Substring(iindex+1,(sServerName.Length-iindex-1));
						}
						writer.WriteStartElement(svrName);
						// The helper receives the segment still in '+' form, not the trimmed
						// element name.
						ArrayList alEncys = GetEnycListForGivenSQLServerInst(1, sServerName, sAuthUser);
						writer.WriteStartElement("encys");
						// Each list entry is cast to string by the foreach, so every item must be
						// a string or the loop throws into the catch below.
						foreach (string ency in alEncys)
						{
							writer.WriteStartElement("ency");
							writer.WriteAttributeString("name", ency);
							writer.WriteAttributeString("href", sUri + "/" + ency);
							writer.WriteEndElement();
						}
						// The first close ends encys, the second ends the element named after the
						// server.
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
				}
				writer.WriteEndDocument();
				writer.Flush();
				ms.Position=0;
				GC.Collect();
				
				XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max);

				replyMessage = Message.CreateMessage(MessageVersion.None, "*", reader);
			}
			catch (Exception ex)
			{
				replyMessage = Message.CreateMessage(MessageVersion.None, "*", ex.Message);
			}
			return replyMessage;
		}

		/// <summary>
		/// End point to get the XSD schema of the metadata of a given encyclopedia.
		/// </summary>
		/// <param name="sServerName"></param>
		/// <param name="sEncyname"></param>
		/// <returns></returns>
		[OperationContract()]
		[WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/all")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message GetXSDForEncyclopediaMetadata(string sServerName, string sEncyname)
		{
			// GET /SQL/{server}/{ency}/all answers only the schema request; without
			// metadata=schema the reply is the text "Invalid URI".
			WebOperationContext wc = WebOperationContext.Current;
			Message replyMessage=null;
			string sAuthUser = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
			try
			{
				if (sGetQuery("metadata") == "schema")
				{
					string sUri = GetBaseURIForRestService();
					sUri = sUri + "/SQL/" + sServerName + "/" + sEncyname;
					// GenerateXSD4SQLEncy builds the complete reply Message itself, so no writer
					// or stream is used on this path.
					replyMessage = GenerateXSD4SQLEncy(sAuthUser, sServerName, sEncyname, sUri);
					return replyMessage;
				}
				else
				{
					replyMessage = Message.CreateMessage(MessageVersion.None, "*", "Invalid URI");
					return replyMessage;
				}
			}
			catch (Exception exec)
			{
				// Any exception, including one from GenerateXSD4SQLEncy, becomes a reply carrying
				// just its message text.
				replyMessage = Message.CreateMessage(MessageVersion.None, "*", exec.Message);
				return replyMessage;
			}
		}


		/// <summary>
		/// End point to get workspace of a given encyclopedia
		/// </summary>
		/// <param name="sServerName"></param>
		/// <param name="sEncyName"></param>
		/// <returns></returns>
		[OperationContract()]
		[WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message GetWorkspaceForGivenEncy(string sServerName, string sEncyName)
		{
			// GET /SQL/{server}/{ency}: lists the encyclopedia's workspaces, each linked by its ID
			// to the major-type endpoint.
			string sAuthUser = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
			Message replyMessage = null;

			bool bEnterpriseEncy = false;
			bool bValidSchema = false;
			// This check runs before the try block, so an exception thrown inside
			// IsValidEncylopedia is not turned into a reply by this method's catch.
			bool bIsValidEncy = IsValidEncylopedia(sServerName, sEncyName, sAuthUser, ref bEnterpriseEncy, ref bValidSchema);
			try
			{
				// When either flag is false the body is whatever StatusDescription text the
				// outgoing response holds at this point.
				if (!bIsValidEncy || !bValidSchema)
				{
					replyMessage = Message.CreateMessage(MessageVersion.None, "*", WebOperationContext.Current.OutgoingResponse.StatusDescription);
					return replyMessage;
				}

				string sUri = GetBaseURIForRestService();
				sUri = sUri + "/SQL/" + sServerName + "/" + sEncyName;
				MemoryStream ms = new MemoryStream();
				XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(ms);
				writer.WriteStartDocument();
				// The schema nests anonymous types: an optional Encyclopedia with a Name
				// attribute, holding Workspace_List, holding zero or more Workspace elements with
				// Name, ID, Baseline, Description, Path and href.
				if (sGetQuery("metadata") == "schema")
				{
					writer.WriteStartElement("xs:schema");
					writer.WriteAttributeString("elementFormDefault", "qualified");
					writer.WriteAttributeString("targetNamespace", sUri);
					writer.WriteXmlnsAttribute("", sUri);
					writer.WriteXmlnsAttribute("xs", "http://www.w3.org/2001/XMLSchema");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "Encyclopedia");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "1");
					writer.WriteStartElement("xs:complexType");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "Workspace_List");
					writer.WriteStartElement("xs:complexType");
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "Workspace");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "unbounded");
					writer.WriteStartElement("xs:complexType");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "ID");
					writer.WriteAttributeString("type", "xs:unsignedByte");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Baseline");
					writer.WriteAttributeString("type", "xs:unsignedByte");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Description");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Path");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "href");
					writer.WriteAttributeString("type", "xs:anyURI");
					writer.WriteEndElement();
					// These nine closes unwind complexType, element, sequence, complexType,
					// element, sequence, complexType, element and finally xs:schema; adding a
					// nesting level above needs one more close here.
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				else
				{
					// Any "fields" query on this endpoint gets the fixed text "No Data Matches
					// specified condition" instead of data.
					string sFields = sGetQuery("fields");
					if (sFields != null)
					{
						replyMessage = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");
						return replyMessage;
					}
					writer.WriteStartElement("Encyclopedia");
					writer.WriteAttributeString("Name", sEncyName);
					// GetWorkspaceTree returns an XML string; when it is empty the Encyclopedia
					// element is written without a Workspace_List.
					string WorkspaceList = GetWorkspaceTree(sAuthUser, sServerName, sEncyName);
					if (WorkspaceList.Length > 0)
					{
						writer.WriteStartElement("Workspace_List");
						XmlDocument doc1 = new XmlDocument();
						doc1.LoadXml(WorkspaceList);
						// "//Workspace" selects Workspace nodes at any depth, so a nested tree
						// comes out as one flat list in document order.
						XmlNodeList selectnodes1 = doc1.SelectNodes("//Workspace");
						foreach (XmlNode item in selectnodes1)
						{
							writer.WriteStartElement("Workspace");
							// Each Workspace node must carry Name, ID, Baseline, Description and
							// Path; if one is missing GetNamedItem returns null and the resulting
							// exception text becomes the reply.
							writer.WriteAttributeString("Name", item.Attributes.GetNamedItem("Name").InnerText);
							writer.WriteAttributeString("ID", item.Attributes.GetNamedItem("ID").InnerText);
							writer.WriteAttributeString("Baseline", item.Attributes.GetNamedItem("Baseline").InnerText);
							writer.WriteAttributeString("Description", item.Attributes.GetNamedItem("Description").InnerText);
							writer.WriteAttributeString("Path", item.Attributes.GetNamedItem("Path").InnerText);
							// The link uses the workspace ID, not its name: ID 3 gives
							// ".../SQL/srv/ency/3", which lands on the {sWorkspace} segment of
							// GetMajorTypeForGivenWorkspace.
							writer.WriteAttributeString("href", sUri + "/" + item.Attributes.GetNamedItem("ID").InnerText);
							writer.WriteEndElement();
						}
						writer.WriteEndElement();

					}
					writer.WriteEndElement();

				}

				writer.WriteEndDocument();
				writer.Flush();
				ms.Position=0;
				GC.Collect();
				
				XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max);

				replyMessage = Message.CreateMessage(MessageVersion.None, "*", reader);
			}
			catch (Exception ex)
			{
				// A failure from LoadXml or the attribute reads ends here, returning only the
				// exception text.
				replyMessage = Message.CreateMessage(MessageVersion.None, "*",ex.Message);
			}
			return replyMessage;
		}

		/// <summary>
		/// End point to get the major type list (diagrams and definitions) of a given workspace.
		/// </summary>
		/// <param name="sServerName"></param>
		/// <param name="sEncyName"></param>
		/// <param name="sWorkspace"></param>
		/// <returns></returns>
		[OperationContract()]
		[WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message GetMajorTypeForGivenWorkspace(string sServerName, string sEncyName,string sWorkspace)
		{
			// GET /SQL/{server}/{ency}/{workspace}: lists the two fixed major types of a
			// workspace, or hands field queries to ExtractFieldsFromQuery.
			WebOperationContext wc = WebOperationContext.Current;
			string sAuthUser = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
			bool bEnterpriseEncy=false;
			bool bValidSchema=false;
			// As in the workspace endpoint, validation runs before the try block and its failure
			// reply carries the current StatusDescription.
			bool bIsValidEncy=IsValidEncylopedia(sServerName,sEncyName,sAuthUser,ref bEnterpriseEncy,ref bValidSchema);
			Message replyMessage = null;
			try
			{
				if(!bIsValidEncy || !bValidSchema)
				{
					replyMessage=Message.CreateMessage( MessageVersion.None,"*",wc.OutgoingResponse.StatusDescription);
					return replyMessage;
				}

				string sUri = GetBaseURIForRestService();
				sUri = sUri + "/SQL/" + sServerName + "/" + sEncyName+ "/" + sWorkspace;
				MemoryStream ms = new MemoryStream();
				XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(ms);
				writer.WriteStartDocument();
				// The schema defines Encyclopedia with a Name attribute and a sequence of zero or
				// more class elements, each with href and name.
				if (sGetQuery("metadata") == "schema")
				{
					writer.WriteStartElement("xs:schema");
					writer.WriteAttributeString("elementFormDefault", "qualified");
					writer.WriteAttributeString("targetNamespace", sUri);
					writer.WriteXmlnsAttribute("", sUri);
					writer.WriteXmlnsAttribute("xs", "http://www.w3.org/2001/XMLSchema");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "Encyclopedia");
					writer.WriteAttributeString("type", "Encyclopedia");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "Encyclopedia");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "class");
					writer.WriteAttributeString("type", "class");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "unbounded");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "class");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "href");
					writer.WriteAttributeString("type", "xs:anyURI");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();

				}
				else
				{
					// Check If the Url contains the condition query
					string sFields=sGetQuery("fields");
					// When a fields value is present, ExtractFieldsFromQuery produces the whole
					// reply and the document already started in ms is discarded.
					if(sFields!=null)
					{
						replyMessage=ExtractFieldsFromQuery(sUri,sAuthUser,sServerName,sEncyName,sWorkspace,sFields);
						return replyMessage;
					}

					writer.WriteStartElement("Encyclopedia");
					writer.WriteAttributeString("Name", sEncyName);
					{
						// The two classes are fixed: for workspace 3 the links are
						// ".../3/Diagrams" and ".../3/Definitions", the latter handled by
						// GetDefinitionMinorListForGivenEncy.
						string []sTypes={"Diagrams","Definitions"};
						foreach(string sType in sTypes)
						{
							writer.WriteStartElement("class");
							writer.WriteAttributeString("name",sType);
							writer.WriteAttributeString("href",sUri+"/"+sType);
							writer.WriteEndElement();
						}
					}
					writer.WriteEndElement();
				}
				writer.WriteEndDocument();
				writer.Flush();
				ms.Position=0;
				GC.Collect();
				
				XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max);

				replyMessage =
					Message.CreateMessage(
					MessageVersion.None, "*", reader);
			}
			catch (Exception ex)
			{
				replyMessage = Message.CreateMessage(MessageVersion.None, "*",ex.Message);

			}
			return replyMessage;
		}

		/// <summary>
		/// End point to get the definition minor type list of a given workspace.
		/// </summary>
		/// <param name="sServerName"></param>
		/// <param name="sEncyName"></param>
		/// <param name="sWorkspace"></param>
		/// <returns></returns>
		[OperationContract()]
		[WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Definitions")]
		[OperationBehavior(Impersonation = ImpersonationOption.Required)]
		public Message GetDefinitionMinorListForGivenEncy(string sServerName, string sEncyName, string sWorkspace)
		{
			// GET .../{workspace}/Definitions: lists definition minor types, each linked one level
			// below this address.
			string sAuthUser = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
			Message replyMessage = null;
			try
			{
				string sUri = GetBaseURIForRestService();
				// sUri already ends in "/Definitions", so each minor type href becomes
				// ".../Definitions/X" for a type named X.
				sUri = sUri + "/SQL/" + sServerName + "/" + sEncyName+"/" + sWorkspace+"/Definitions";
				MemoryStream ms = new MemoryStream();
				XmlDictionaryWriter writer = XmlDictionaryWriter.CreateTextWriter(ms);
				writer.WriteStartDocument();
				if (sGetQuery("metadata") == "schema")
				{

					#region Security Check
					bool bEnterpriseEncy=false;
					bool bValidSchema=false;
					// Here the IsValidEncylopedia check runs only inside the schema branch; the
					// data branch instead falls back to StatusDescription when the list comes back
					// null.
					bool bIsValidEncy=IsValidEncylopedia(sServerName,sEncyName,sAuthUser,ref bEnterpriseEncy,ref bValidSchema);
					if(!bIsValidEncy || !bValidSchema)
					{
						replyMessage = Message.CreateMessage(MessageVersion.None, "*", WebOperationContext.Current.OutgoingResponse.StatusDescription);
						return replyMessage;
					}
					#endregion
					writer.WriteStartElement("xs:schema");
					writer.WriteAttributeString("elementFormDefault", "qualified");
					writer.WriteAttributeString("targetNamespace", sUri);
					writer.WriteXmlnsAttribute("", sUri);
					writer.WriteXmlnsAttribute("xs", "http://www.w3.org/2001/XMLSchema");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "Encyclopedia");
					writer.WriteAttributeString("type", "Encyclopedia");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "Encyclopedia");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "Name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "Definitions");
					writer.WriteAttributeString("type", "Definitions");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "1");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "Definitions");
					writer.WriteStartElement("xs:sequence");
					writer.WriteStartElement("xs:element");
					writer.WriteAttributeString("name", "type");
					writer.WriteAttributeString("type", "type");
					writer.WriteAttributeString("minOccurs", "0");
					writer.WriteAttributeString("maxOccurs", "1");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteStartElement("xs:complexType");
					writer.WriteAttributeString("name", "type");
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "href");
					writer.WriteAttributeString("type", "xs:anyURI");
					writer.WriteEndElement();
					writer.WriteStartElement("xs:attribute");
					writer.WriteAttributeString("name", "name");
					writer.WriteAttributeString("type", "xs:string");
					writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				else
				{
					ArrayList alMinorType = null;
					// Server, encyclopedia and the class value 3 are passed to the helper; the
					// workspace segment is not among the arguments.
					alMinorType = GetMinorTypeListForSpecifiedClass(sAuthUser, sServerName, sEncyName, 3);
					writer.WriteStartElement("Encyclopedia");
					writer.WriteAttributeString("Name", sEncyName);
					writer.WriteStartElement("Definitions");
					// A null list means no data document is returned: the half-written output is
					// dropped and the reply carries the StatusDescription text.
					if (alMinorType != null)
					{
						foreach (string sMinorType in alMinorType)
						{
							writer.WriteStartElement("type");
							writer.WriteAttributeString("name", sMinorType);
							writer.WriteAttributeString("href", "" + sUri + "/" + sMinorType);
							writer.WriteEndElement();
						}

						// The list is emptied only after every entry has been written.
						alMinorType.Clear();
					}
					else
					{
						GC.Collect();
						replyMessage = Message.CreateMessage(MessageVersion.None, "*", WebOperationContext.Current.OutgoingResponse.StatusDescription);
						return replyMessage;
					}
					writer.WriteEndElement();
					writer.WriteEndElement();
				}
				// Reached only when a schema or a full Definitions list was written; the early
				// returns above skip the stream and reader entirely.
				writer.WriteEndDocument();
				writer.Flush();
				ms.Position=0;
				GC.Collect();
				
				XmlDictionaryReader reader = XmlDictionaryReader.CreateTextReader(ms, XmlDictionaryReaderQuotas.Max);
				replyMessage =
					Message.CreateMessage(
					MessageVersion.None, "*", reader);
			}
			catch (Exception ex)
			{
				replyMessage = Message.CreateMessage(MessageVersion.None, "*", ex.Message);
			}
			return replyMessage;
		}
		#endregion
	}
}
