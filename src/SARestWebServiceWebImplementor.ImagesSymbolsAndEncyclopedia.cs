using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Xml;
using System.Xml.XPath;
using System.ServiceModel.Channels;
using System.ServiceProcess;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Data.OleDb;
using System.Data.Sql;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security;
using System.Data.Common;
using System.Collections;

namespace SARestWebService
{
    public partial class SARestWebServiceWebImplementor
    {
        #region Methods

        /// <summary>
        /// Returns a diagram's SVG markup, or, when the query string has metadata=schema, the XSD
        /// for the diagram's minor type (class 1). The status starts as OK and branches may lower
        /// it. A result whose root element has at least one child is streamed back as the message
        /// body. Otherwise the reply is a plain-text notice with 404, unless a branch already set
        /// another status. Any exception becomes a 500 whose body is the exception text.
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Diagrams/{sTypeName}/{sDDID}/Image/SVG")]
        public Message GetDiagramSVGForGivenDDID(string sServerName, string sEncyName, string sWorkspace, string sTypeName, string sDDID)
        {
            WebOperationContext context = WebOperationContext.Current;
            string strClientLogin = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
            Message aMessage = null;
            try
            {
                string strOutput = string.Empty;
                // The URL segment is passed through RestoreName before it is used to look up
                // metadata. The raw segment is still what goes into the URIs built below.
                string strMinorTypeName = RestoreName(sTypeName);
                string sXSLBasePath = GetBaseURIForRestService();
                string sBaseUri = "";
                sXSLBasePath = sXSLBasePath + @"/SQL/" + sServerName + @"/" + sEncyName + @"/" + sWorkspace;
                sBaseUri = sBaseUri + sXSLBasePath + @"/Diagrams";
                XmlDocument oResultDoc = new XmlDocument();
                // Setting OK first lets the final check tell an untouched request apart from one a
                // branch has already marked with an error status.
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                if (sGetQuery("metadata") == "schema")
                {
                    // A null query means IsValidEncylopedia rejected the encyclopedia or its
                    // schema version. That check has already set 404 or 405, so nothing more is
                    // set here.
                    String sQuery = GetaMetaItemSQL(sServerName, sEncyName, strClientLogin, 1, strMinorTypeName);
                    if (sQuery != null)
                    {
                        GetXSDForGivenMinorType(ref strOutput, sQuery, sServerName, strClientLogin, sEncyName, 1, sBaseUri, "");
                        // Empty XSD output for a valid query is reported as Unauthorized.
                        if (strOutput != string.Empty)
                        {
                            oResultDoc.InnerXml = strOutput;
                        }
                        else
                        {
                            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                        }
                    }
                }
                else
                {
                    string sTempPath = "";
                    // On success GetSVGFile puts the path of a local SVG file into sTempPath. The
                    // file is loaded straight into the result document.
                    bool bFileFound = GetSVGFile(strClientLogin, sServerName, sEncyName, sWorkspace, sDDID, sXSLBasePath, ref sTempPath);
                    if (bFileFound == true)
                    {
                        string sXmlString = "";
                        oResultDoc.Load(sTempPath);
                        sXmlString = oResultDoc.InnerXml;
                        // A plain text replace adds the SVG namespace to every "<svg" in the
                        // markup. Reassigning InnerXml re-parses it, so the root element really
                        // carries that namespace when it is serialized.
                        sXmlString = sXmlString.Replace("<svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" ");
                        oResultDoc.InnerXml = sXmlString;
                    }
                }
                GC.Collect();
                // An SVG root with no child nodes is treated the same as no data and ends in the
                // not-found branch.
                if (oResultDoc != null && oResultDoc.DocumentElement != null && oResultDoc.DocumentElement.ChildNodes != null && oResultDoc.DocumentElement.ChildNodes.Count > 0)
                {
                    XmlNodeReader xnr = new XmlNodeReader(oResultDoc.DocumentElement);
                    aMessage = Message.CreateMessage(MessageVersion.None, "*", xnr);
                }
                else
                {
                    // 404 is set only while the status is still OK, so an Unauthorized set by the
                    // schema branch survives.
                    if (WebOperationContext.Current.OutgoingResponse.StatusCode == HttpStatusCode.OK)
                    {
                        WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
                    }
                    aMessage = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");
                }

            }
            catch (Exception ex)
            {
                // The context captured at entry is used, so the error status lands on the same
                // response as the rest of the method.
                context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                aMessage = Message.CreateMessage(MessageVersion.None, "*", ex.Message);
            }
            return aMessage;
        }

        /// <summary>
        /// Returns raw image bytes as a stream. The type segment is upper-cased, so wmf, jpeg and
        /// png work in any case. WMF comes straight from GetWMFFile. JPEG and PNG are made by
        /// loading the diagram's SVG, adding the SVG namespace, saving it to a temp file and
        /// converting that file. Any other type, an empty result or an exception gives an empty
        /// stream with 404, or the status already set.
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Diagrams/{sTypeName}/{sDDID}/Image/{Imagetype}")]
        public System.IO.Stream GetDiagramImageForGivenDDID(string sServerName, string sEncyName, string sWorkspace, string sTypeName,string sDDID,string imagetype)
        {
            WebOperationContext context = WebOperationContext.Current;
            string strOutput = string.Empty;
            string strMinorTypeName = RestoreName(sTypeName);
            string strClientLogin = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
            // Stays null unless image bytes were read; the end of the method uses this to choose
            // between a data stream and an empty not-found stream.
            Byte[] buffer= null;
            // Declared outside the try so the cleanup after the catch can still delete the temp
            // SVG when a step throws.
            string strTempSVGFile = "";
            try
            {

                string strContentFormat = string.Empty;
                string sXSLBasePath = GetBaseURIForRestService(); ;
                string sBaseUri = "";
                sBaseUri = sXSLBasePath + @"/SQL/" + sServerName + @"/" + sEncyName + @"/" + sWorkspace;
                sBaseUri = sBaseUri + @"/Diagrams";
                XmlDocument oResultDoc = new XmlDocument();
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                if (sGetQuery("metadata") == "schema")
                {
                    String sQuery = GetaMetaItemSQL(sServerName, sEncyName, strClientLogin, 1, strMinorTypeName);
                    if (sQuery != null)
                    {
                        GetXSDForGivenMinorType(ref strOutput, sQuery, sServerName, strClientLogin, sEncyName, 1, sBaseUri, "");
                        if (strOutput != string.Empty)
                        {
                            oResultDoc.InnerXml = strOutput;
                        }
                        else
                        {
                            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                        }
                    }
                    else
                    {
                      // A null metadata query sets Unauthorized here, replacing whatever status
                      // the validity check inside GetaMetaItemSQL had set.
                      WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                    }
                   
                }
                else
                {
                string strIMagetype = "";
                string sTempPath = "";
                bool bFileFound;
                // For example "png" and "Png" both become "PNG".
                strIMagetype = imagetype.ToUpper();
                if (strIMagetype == "WMF")
                {
                    // The WMF file is read fully into memory and then deleted at once, so no temp
                    // file stays behind on this path.
                    bFileFound = GetWMFFile(strClientLogin, sServerName, sEncyName, sWorkspace, sDDID, sBaseUri, ref sTempPath);
                    if (bFileFound == true)
                    {
                        buffer = System.IO.File.ReadAllBytes(sTempPath);
                        DeleteTempFile(sTempPath);
                    }
                }
                else if ((strIMagetype == "JPEG") || (strIMagetype == "PNG"))
                {
                    // GetTempFileName creates an empty file with a unique .tmp name, such as
                    // tmp1A2B.tmp. It later receives the namespaced SVG that the converters read.
                    strTempSVGFile = System.IO.Path.GetTempFileName();
                    bFileFound = GetSVGFile(strClientLogin, sServerName, sEncyName, sWorkspace, sDDID, sBaseUri, ref sTempPath);

                    if (bFileFound == true)
                    {
                        string sXmlString = "";
                        oResultDoc.Load(sTempPath);
                        sXmlString = oResultDoc.InnerXml;
                        sXmlString = sXmlString.Replace("<svg", "<svg xmlns=\"http://www.w3.org/2000/svg\" ");
                        oResultDoc.InnerXml = sXmlString;
                        // Overwrites the empty temp file with the corrected SVG, because the
                        // converters take a file path rather than a document.
                        oResultDoc.Save(strTempSVGFile);

                        if (strIMagetype == "JPEG")
                        {
                            // After conversion the SVG temp file is removed and the name is
                            // switched to the .jpg twin, e.g. tmp1A2B.tmp becomes tmp1A2B.jpg. If
                            // that file does not exist, the read below throws and the catch
                            // answers 404.
                            bFileFound = GetJPEGImage(strTempSVGFile, ref strContentFormat);
                            DeleteTempFile(strTempSVGFile);
                            strTempSVGFile = strTempSVGFile.Replace(".tmp", ".jpg");
                        }
                        if (strIMagetype == "PNG")
                        {
                            // Same pattern as JPEG, but the output is expected at the .png twin of
                            // the temp name.
                            bFileFound = GetPNGImage(strTempSVGFile, ref strContentFormat);
                            DeleteTempFile(strTempSVGFile);
                            strTempSVGFile = strTempSVGFile.Replace(".tmp", ".png");
                        }                        
                        // The path now names the converted image, not the SVG. After reading, that
                        // file is deleted too.
                        buffer = System.IO.File.ReadAllBytes(strTempSVGFile);
                        DeleteTempFile(strTempSVGFile);                    }
                    
                }

            }
            }
            catch (Exception)
            {
                // Unlike the message-returning endpoints, every failure here is reported as 404
                // with a text content type, not 500.
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.ContentType = "Text";
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.NotFound;
            }
            // the temp file is gone on every path: not found, failed conversion or read
            DeleteTempFile(strTempSVGFile);
            GC.Collect();
            // A non-empty buffer goes back as-is. Otherwise the reply is an empty stream, and 404
            // is set only if nothing earlier changed the status from OK.
            if (buffer != null)
            {
               return new System.IO.MemoryStream(buffer);
            }
            else
            {
                  if (WebOperationContext.Current.OutgoingResponse.StatusCode == HttpStatusCode.OK)
                {
                    WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
                }
                return new System.IO.MemoryStream();
            }
        }

        /// <summary>
        /// Returns one symbol's properties on a diagram, or with metadata=schema the XSD for the
        /// symbol's minor type (class 2). The symbol type is first resolved from the symbol DDID.
        /// ProcessDDIDReport then fills the result document. The matching symbol element is found
        /// under the diagram type, an href is added to its parent, its defining definitions are
        /// attached, and its relations are gathered. Errors follow the same 404/401/500 pattern as
        /// the diagram endpoints.
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Diagrams/{sTypeName}/{sDiagramDDID}/{sSymbolDDID}")]
        public Message GetSymbolInfoForGivenDDID(string sServerName, string sEncyName, string sWorkspace, string sTypeName, string sDiagramDDID, string sSymbolDDID)
        {
            WebOperationContext context = WebOperationContext.Current;
            string strClientLogin = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
            Message aMessage = null;
            try
            {
                string strOutput = string.Empty;
                string strDiagramName = RestoreName(sTypeName);
                 string sXSLBasePath = GetBaseURIForRestService();
                string sBaseUri = "";
                sXSLBasePath = sXSLBasePath + @"/SQL/" + sServerName + @"/" + sEncyName + @"/" + sWorkspace;
                sBaseUri = sXSLBasePath + @"/Diagrams";
                // The raw diagram-type segment is passed here, and the returned name is then run
                // through RestoreName for the metadata lookup.
                string strSymbolType = GetMinorTypeForGivenDDID(strClientLogin, sServerName, sEncyName, sWorkspace, sTypeName, sBaseUri, sSymbolDDID);
                strSymbolType = RestoreName(strSymbolType);
                WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.OK;
                XmlDocument oResultDoc = new XmlDocument();
                if (sGetQuery("metadata") == "schema")
                {
                    // Class 2 selects symbol metadata. The XSD call also gets the raw diagram type
                    // so the schema can be placed under that diagram.
                    String sQuery = GetaMetaItemSQL(sServerName, sEncyName, strClientLogin, 2, strSymbolType);
                    if (sQuery != null)
                    {
                        GetXSDForGivenMinorType(ref strOutput, sQuery, sServerName, strClientLogin, sEncyName, 2, sBaseUri, sTypeName);
                        if (strOutput != string.Empty)
                        {
                            oResultDoc.InnerXml = strOutput;
                        }
                        else
                        {
                            WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.Unauthorized;
                        }
                    }
                }
                else
                {
                    string sPropertyOption = sGetQuery("fields");
                    // The report fills oResultDoc by reference. That document, not the returned
                    // message, decides the response at the end of the method.
                    aMessage = ProcessDDIDReport( sXSLBasePath,2, strClientLogin, sPropertyOption, sBaseUri, ref oResultDoc, sServerName, sEncyName, sWorkspace, "SymbolProperties",sTypeName, sSymbolDDID);
                    if (oResultDoc.DocumentElement != null)
                    {
                        XmlNode oNode = null;
                        // For diagram type Data_Flow and cleaned symbol type Process the path is
                        // //Encyclopedia/Diagrams/Data_Flow/Symbols/Process. The symbol type goes
                        // through CleanupName so it matches element naming.
                        string strSearchNodePath = "//Encyclopedia/Diagrams/" + sTypeName + @"/Symbols/" + CleanupName(strSymbolType);
                        oNode = oResultDoc.SelectSingleNode(strSearchNodePath);
                        // Only the first matching element is enriched, and only when it has a
                        // parent to receive the href.
                        if (oNode != null && oNode.ParentNode != null)
                        {
                            XmlNode oParentNode = oNode.ParentNode;
                            CreateSymbolhrefNode(sBaseUri, sDiagramDDID, ref oParentNode);
                            // Adds a Definedby child under the symbol element listing the
                            // definitions linked to it.
                            GetDefinitionXMLForGivenSymbolNode(sServerName, sEncyName, sWorkspace, sTypeName, strClientLogin, sXSLBasePath, oNode);
                            GetAllSymbolRelation(sXSLBasePath, strClientLogin, sServerName, sEncyName, sWorkspace, oResultDoc, sTypeName, CleanupName(strSymbolType));
                        }
                    }
                }
                GC.Collect();
                if (oResultDoc != null && oResultDoc.DocumentElement != null && oResultDoc.DocumentElement.ChildNodes != null && oResultDoc.DocumentElement.ChildNodes.Count > 0)
                {
                    XmlNodeReader xnr = new XmlNodeReader(oResultDoc.DocumentElement);
                    aMessage = Message.CreateMessage(MessageVersion.None, "*", xnr);
                }
                else
                {
                    if (WebOperationContext.Current.OutgoingResponse.StatusCode == HttpStatusCode.OK)
                    {
                        WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
                    }
                    aMessage = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");
                }

            }
            catch (Exception ex)
            {
                context.OutgoingResponse.StatusCode = HttpStatusCode.InternalServerError;
                aMessage = Message.CreateMessage(MessageVersion.None, "*", ex.Message);
                // Returning here gives the same result as falling through to the final return.
                return aMessage;
            }
            return aMessage;
        }


        /// <summary>
        /// Creates the attribute on the node's owning document and appends it only when the value
        /// is non-empty. A call with "" leaves the node unchanged. XmlAttributeCollection.Append
        /// replaces an existing attribute of the same name, so calling twice keeps only the latest
        /// value.
        /// </summary>
        private void CreateAttributeAndSetValue(XmlNode aNode, string attribname, string value)
        {
            XmlAttribute oaddNodeAttrib = null;
            oaddNodeAttrib = aNode.OwnerDocument.CreateAttribute(attribname);
            if ((oaddNodeAttrib != null) && value != "")
            {
                oaddNodeAttrib.Value = value;
                aNode.Attributes.Append(oaddNodeAttrib);
            }

        }

       
        /// <summary>
        /// Uses the symbol's Identity child to run a report for class 3 definitions linked to it by
        /// the "defined by" relation. It then appends a Definedby element holding a copy of each
        /// returned definition. Each copy is tagged with Name, Class=3, MinorType, DDID and an
        /// href. With no Identity child or an empty report, the node is left as it was.
        /// </summary>
        private void GetDefinitionXMLForGivenSymbolNode(string sServerName, string sEncyName, string sWorkspace, string sTypeName, string sClientLoginName, string sXSLBasePath, XmlNode aNode)
        {
            string strID = "";
            string strQuery = "";
            string sOutput = "";
            if (aNode != null)
            {
                XmlNode nodeDefID = aNode.SelectSingleNode("Identity");
                if (nodeDefID != null)
                {
                    strID = nodeDefID.InnerText;
                    strQuery = "TABULAR 1 { Where Class = 2 Where \"Identity\" = " + strID + " JOIN Where RELATION = \"defined by\" JOIN Select SAAllProps Where Class = 3 }";
                    RunLibnetReport(ref sOutput, strQuery, sClientLoginName, sServerName, sEncyName, sWorkspace, sTypeName, sXSLBasePath);
                    // Both null and empty report output mean no linked definitions, so no
                    // Definedby element is added.
                    if (sOutput != null && sOutput.Length > 0)
                    {
                        XmlDocument oDefDoc = new XmlDocument();
                        XmlNode oLoadchildNode = null;
                        XmlNode oAllDefinitions = null;
                        oDefDoc.LoadXml(sOutput);
                        string strSearchTabularNodePath = "//Encyclopedia/Definitions";
                        // If the report has no Definitions element, this is null and the loop
                        // throws. The caller's catch turns that into a 500.
                        oAllDefinitions = oDefDoc.SelectSingleNode(strSearchTabularNodePath);

                        oLoadchildNode = aNode.OwnerDocument.CreateNode(XmlNodeType.Element, "Definedby", "");
                        string strChildhref;
                        foreach (XmlNode oChildnode in oAllDefinitions.ChildNodes)
                        {
                            strChildhref = sXSLBasePath + @"/Definitions/" + oChildnode.Name + @"/" + oChildnode.SelectSingleNode("Identity").InnerXml;
                            // Attributes are added to the node in the report document before it is
                            // copied. The deep import then carries them into the result.
                            CreateAttributeAndSetValue(oChildnode, "Name", oChildnode.SelectSingleNode("Name").InnerXml);
                            CreateAttributeAndSetValue(oChildnode, "Class", "3");
                            CreateAttributeAndSetValue(oChildnode, "MinorType", RestoreName(oChildnode.Name));
                            CreateAttributeAndSetValue(oChildnode, "DDID", oChildnode.SelectSingleNode("Identity").InnerXml);
                            CreateAttributeAndSetValue(oChildnode, "href", strChildhref);
                            // ImportNode is needed because the definition belongs to oDefDoc, and
                            // XmlDocument refuses to append a node owned by another document.
                            oLoadchildNode.AppendChild(oLoadchildNode.OwnerDocument.ImportNode(oChildnode, true));
                        }
                        aNode.AppendChild(oLoadchildNode);
                    }
                }
            }
        }
        /// <summary>
        /// Catch-all template: any GET that matches no other operation gets 400 with the text "Call
        /// default".
        /// </summary>
        [WebGet(UriTemplate = "*")]
        [OperationContract]
        public Message AllURIs(Message msg)
        {
            Message aMessage = Message.CreateMessage(MessageVersion.None, "*", "Call default");
            System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = HttpStatusCode.BadRequest;
            return aMessage;
        }

        private string GetBaseURIForRestService()
        {
            string sbaseUri = "";
            sbaseUri = "http://" + System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.DnsSafeHost  + ":" +   System.ServiceModel.Web.WebOperationContext.Current.IncomingRequest.UriTemplateMatch.RequestUri.Port .ToString()  + "/SARest";
            return sbaseUri;
        }


        /// <summary>
        /// Expects a non-null path. An empty path or a missing file is skipped, and delete failures
        /// are swallowed, so cleanup never ends a request with an error.
        /// </summary>
        private static void DeleteTempFile(string strOutputTempFile)
        {
            if ((strOutputTempFile.Length > 0) && (File.Exists(strOutputTempFile)))
            {
                try
                {
                    File.Delete(strOutputTempFile);
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Reads the WorkspacesSchema property from the encyclopedia's saproperties table; UPPER on
        /// both sides makes the name match case-insensitive. It returns true only when the value is
        /// "1" or "2". A failed connection, database switch or query leaves the value empty, so the
        /// result is false. Convert.ToString turns a null or DBNull scalar into "", which also
        /// gives false. The connection is closed in finally on every path.
        /// </summary>
        private bool IsEncyclopediaWorkspaceEnabled(string strusername,string strServerName, string strEncyName)
        {
            bool reval1 = false;
            string sConnection = "";
            string minorSql = "";
            string strSchemaVersion = "";
            DbConnection aConnection = null;
            string strSQLServer = GetFullSQLInstanceName(strServerName);
            try
            {
                bool bIntegratedSecurity = false;
                SetupConnectionString(ref sConnection, strServerName, strusername, ref bIntegratedSecurity);
                aConnection = new SqlConnection(sConnection);
                aConnection.Open();
                aConnection.ChangeDatabase(strEncyName);
                minorSql = "select value from [saproperties] where (UPPER(name) =UPPER('WorkspacesSchema'))";
                DbCommand aCommand = aConnection.CreateCommand();
                aCommand.CommandText = minorSql;
                strSchemaVersion = Convert.ToString(aCommand.ExecuteScalar());
            }
            catch (Exception)
            {

            }
            finally
            {
                if (aConnection != null)
                {
                    aConnection.Close();
                }
                aConnection = null;
            }
            if ((strSchemaVersion == "1") || (strSchemaVersion == "2"))
            {
                reval1 = true;
            }
            return reval1;
        }




        /// <summary>
        /// Opens a connection, switches to the encyclopedia database and reads every saproperties
        /// row. Any rows at all make it valid. The rows set the enterprise flag and whether the
        /// stored schema version is at least SARestWebServiceEntryPoint.SCHEMAVERSION. Flags whose
        /// property row is absent keep the values the caller passed in. It also sets the HTTP
        /// status: 405 for an old schema, and 404 with a description for an invalid encyclopedia.
        /// </summary>
        private bool IsValidEncylopedia(string sServer, string sEncyName, string sClientLoginName, ref bool bEnterpriseEncy,ref bool bValidSchema)
        {
            bool bIsValidEncyclopedia = false;
            try
            {
                bool bIntegratedSecurity=false;
                string sConnection = "";
                DbConnection aConnection = null;
                string sProfessionlCheckSQL = "select * from saproperties";
                string strSQLServer = GetFullSQLInstanceName(sServer);
                SetupConnectionString(ref sConnection, sServer, sClientLoginName, ref bIntegratedSecurity);
                aConnection = new SqlConnection(sConnection);
                aConnection.Open();
                try
                {
                    aConnection.ChangeDatabase(sEncyName);
                    // select * is read by position below: column 0 is taken as the property name
                    // and column 1 as its value.
                    SqlCommand aCommand = new SqlCommand(sProfessionlCheckSQL, (SqlConnection)aConnection);
                    SqlDataReader aReader = aCommand.ExecuteReader();
                    if (aReader.HasRows)
                    {
                        string saproperty = "";
                        string savalue = ""; ;
                        bIsValidEncyclopedia = true;
                        while (aReader.Read())
                        {

                            saproperty = aReader[0].ToString();
                            savalue = aReader[1].ToString();
                            if (saproperty == SARestWebServiceEntryPoint.STR_SAENCY_PROFESSIONAL)
                            {
                                if (savalue == "1")
                                {
                                    // A professional value of "1" marks a non-enterprise
                                    // encyclopedia. Any other value, including empty, marks it as
                                    // enterprise, which later switches queries to role-based
                                    // access.
                                    bEnterpriseEncy = false;
                                }
                                else
                                {
                                    bEnterpriseEncy = true;
                                }
                            }
                            if (saproperty == SARestWebServiceEntryPoint.STR_SAENCY_SCHEMAVERSION)
                            {
                                Int32 nSchemaVersion=0;
                                bool bParsed=false;
                                // A value that does not parse, such as "abc", counts the same as a
                                // version that is too old.
                                bParsed = int.TryParse(savalue, out nSchemaVersion);
                                if (bParsed == true)
                                {
                                    if (nSchemaVersion >= SARestWebServiceEntryPoint.SCHEMAVERSION)
                                    {
                                        bValidSchema = true;
                                    }
                                    else
                                    {
                                        bValidSchema = false;
                                    }
                                }
                                else
                                {
                                    bValidSchema = false;
                                }
                            }
                        }
                    }
                    aReader.Close();
                    
                }
                catch
                {
                    // A failed database switch or query marks the encyclopedia invalid but still
                    // runs the finally that closes the connection.
                    bIsValidEncyclopedia = false;
                }
                finally
                {
                    if (aConnection != null)
                    {
                        aConnection.Close();
                    }
                    aConnection = null;
                }
            }
            catch (Exception)
            {
                // Reached when the connection cannot be set up or opened. It returns at once with
                // 404, skipping the 405 check below.
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusDescription = "Not a valid System Architect Encyclopedia" + sEncyName;
                return false;
            }
            // If no schema-version row was read, bValidSchema keeps the caller's value. Both
            // callers here pass false, so such an encyclopedia gets 405.
            if (bValidSchema == false) // fail with method not allowed
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.MethodNotAllowed;
            }
            // Runs after the schema check, so an invalid encyclopedia ends with 404 even when 405
            // was set just before.
            if (bIsValidEncyclopedia == false)
            {
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.NotFound;
                System.ServiceModel.Web.WebOperationContext.Current.OutgoingResponse.StatusDescription = "Not a valid System Architect Encyclopedia" + sEncyName;
            }
            return bIsValidEncyclopedia;
        }

        /// <summary>
        /// Doubles single quotes so a value stays inside a SQL string literal; for example it's
        /// becomes it''s. Null is returned as is.
        /// </summary>
        private static string EscapeSqlLiteral(string sValue)
        {
            if (sValue == null)
            {
                return sValue;
            }
            return sValue.Replace("'", "''");
        }

        /// <summary>
        /// Returns the query that fetches the MetaItem for one minor type of class nclass, or null
        /// when the encyclopedia or its schema is rejected; in that case the validity check has
        /// already set the status. For an enterprise encyclopedia the query also joins roleaccess
        /// on class and type, so only types the login may access match.
        /// </summary>
        private string GetaMetaItemSQL(string sServer, string sEncyName, string sClientLoginName, Int32 nclass, string sminortype)
        {
            bool bEnterpriseEncy = false;
            bool bValidSchema = false;
            string strSQL = "";
            bool bValidEncy = IsValidEncylopedia(sServer, sEncyName ,sClientLoginName,ref bEnterpriseEncy,ref bValidSchema);
            if (!bValidEncy)
                return null;
            if (!bValidSchema)
                return null;
            if (bEnterpriseEncy)
            {
                strSQL = "Select M.MetaItem  From MetaData M, roleaccess ra where ra.class = m.class and m.type = ra.type and ra.userid = '" + EscapeSqlLiteral(sClientLoginName) + "' and m.class = " + nclass + " and m.Name = '" + EscapeSqlLiteral(sminortype) + "'";
            }
            else
            {
                strSQL = "Select MetaItem From MetaData Where \"Class\" = " + nclass + "  and \"Name\" = '" + EscapeSqlLiteral(sminortype) + "'";
            }
            return strSQL;
        }

        /// <summary>
        /// Builds the whole encyclopedia XSD as one string. It starts with the Encyclopedia root
        /// and its Definitions, Diagrams and Workspace types. Then come one type per definition
        /// (class 3) and diagram (class 1) minor type, then symbol types for every symbol–diagram
        /// relation met while processing diagrams, and finally the diagram and symbol relation
        /// types. The text is parsed into an XmlDocument, which is returned as the message or
        /// replaced by 404 when empty or unparsable.
        /// </summary>
        private Message GenerateXSD4SQLEncy(string sClientLoginName, string sServerName, string sEncyName, string sXSLBasePath)
        {
          
            ArrayList arrMinorTypes = null;
            ArrayList arrSymbolDiagramRelations = null;
            ArrayList arrSymbolList = null;
            string xmlOutputDoc = string.Empty;
            string strDefinitionTypes = "";
            string strDiagramTypes = "";
            string strSymbolTypes = "";
            string strRelatedTypes = "";

            string strTypeXSD = "";
            string strRelatedXSD = "";
            XmlDocument oResultDoc = null;
            Message aMessage = null;
            bool bEnterpriseEncy=false ;
            bool bValidSchema=false;
            // Runs before the try, so the 404 or 405 status it sets stays in force for the
            // rejection branch below.
            bool resultIsValidEncy = IsValidEncylopedia(sServerName, sEncyName, sClientLoginName, ref bEnterpriseEncy, ref bValidSchema);
            try
            {
                if ((resultIsValidEncy == true) && (bValidSchema != false))
                {
                    oResultDoc = new XmlDocument();
                    xmlOutputDoc = "<?xml version=\"1.0\" encoding=\"UTF-16\" ?>";
                    // targetNamespace and the default namespace are both the service base path, so
                    // unprefixed type names such as Definitions resolve to types declared in this
                    // schema.
                    xmlOutputDoc = xmlOutputDoc + "<xs:schema elementFormDefault=\"qualified\" targetNamespace=\"" + sXSLBasePath + "\" xmlns:xs=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"" + sXSLBasePath + "\">\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:element type=\"Encyclopedia\" name=\"Encyclopedia\" />\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:complexType name =\"Encyclopedia\">\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:sequence>\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:element minOccurs=\"1\" type=\"Definitions\" maxOccurs=\"1\" name=\"Definitions\" />\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:element minOccurs=\"1\" type=\"Diagrams\" maxOccurs=\"1\" name=\"Diagrams\"/>\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:element minOccurs=\"1\" type=\"Workspace\" maxOccurs=\"1\" name=\"Workspace\"/>\n";
                    xmlOutputDoc = xmlOutputDoc + "</xs:sequence>\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:attribute name=\"name\" type=\"xs:string\" use=\"required\" />";
                    xmlOutputDoc = xmlOutputDoc + "</xs:complexType>\n";
                    // Encyclopedia workspace node
                    xmlOutputDoc = xmlOutputDoc + "<xs:complexType name =\"Workspace\">\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:attribute name=\"Name\" type=\"xs:string\" use=\"required\" />";
                    xmlOutputDoc = xmlOutputDoc + "<xs:attribute name=\"ID\" type=\"xs:integer\" use=\"required\" />";
                    xmlOutputDoc = xmlOutputDoc + "<xs:attribute name=\"Baseline\" type=\"xs:string\" use=\"required\" />";
                    xmlOutputDoc = xmlOutputDoc + "<xs:attribute name=\"Description\" type=\"xs:string\" use=\"required\" />";
                    xmlOutputDoc = xmlOutputDoc + "<xs:attribute name=\"Path\" type=\"xs:string\" use=\"required\" />";
                    xmlOutputDoc = xmlOutputDoc + "</xs:complexType>\n";
                    //Definitions node
                    xmlOutputDoc = xmlOutputDoc + "<xs:complexType name =\"Definitions\">\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:sequence>\n";
                    // A null list of definition types ends the request with 401 and an empty body
                    // before any diagram work is done.
                    arrMinorTypes = GetMinorTypeListForSpecifiedClass(sClientLoginName, sServerName, sEncyName, 3);
                    if (arrMinorTypes != null)
                    {
                        foreach (string strDefinition in arrMinorTypes)
                        {
                            string minorTypeName = RestoreName(strDefinition);
                            strTypeXSD = "";
                            string sDefSQL = "Select MetaItem From MetaData Where \"Class\" = 3 and \"Name\" = '" + EscapeSqlLiteral(minorTypeName) + "'";
                            GetXSDForGivenEncyMinorType(ref strTypeXSD, ref strRelatedXSD, 3, sDefSQL, sServerName, sClientLoginName, sEncyName, false, ref arrSymbolDiagramRelations);
                            if (strTypeXSD != "")
                            {
                                // For a definition named Entity this declares element Entity of
                                // type Def_Entity. The annotation label is the restored name,
                                // which may differ from the element name.
                                xmlOutputDoc = xmlOutputDoc + "<xs:element minOccurs=\"0\" type=\"Def_" + strDefinition + "\" maxOccurs=\"unbounded\" name=\"" + strDefinition + "\" >\n";
                                xmlOutputDoc = AddAnnotation(xmlOutputDoc, minorTypeName);
                                xmlOutputDoc = xmlOutputDoc + "</xs:element>\n";
                                // Named complex types are gathered apart and appended after the
                                // Definitions type closes, since XSD allows them only as top-level
                                // schema children.
                                strDefinitionTypes = strDefinitionTypes + strTypeXSD;
                            }
                        }
                    }
                    else
                    {
                        WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                        WebOperationContext.Current.OutgoingResponse.StatusDescription = "";
                        aMessage = Message.CreateMessage(MessageVersion.None, "*", WebOperationContext.Current.OutgoingResponse.StatusDescription);
                        return aMessage;
                    }
                    xmlOutputDoc = xmlOutputDoc + "</xs:sequence>\n</xs:complexType>\n" + strDefinitionTypes;
                    // Diagrams node
                    arrSymbolDiagramRelations = new ArrayList();
                    arrMinorTypes = GetMinorTypeListForSpecifiedClass(sClientLoginName, sServerName, sEncyName, 1);
                    xmlOutputDoc = xmlOutputDoc + "<xs:complexType name =\"Diagrams\">\n";
                    xmlOutputDoc = xmlOutputDoc + "<xs:sequence>\n";
                    if (arrMinorTypes != null)
                    {
                        foreach (string strDiagram in arrMinorTypes)
                        {
                            string minorTypeName = RestoreName(strDiagram);
                            strTypeXSD = "";
                            strRelatedXSD = "";
                            string sDiagramSQL = "Select MetaItem From MetaData Where \"Class\" = 1 and \"Name\" = '" + EscapeSqlLiteral(minorTypeName) + "'";
                            GetXSDForGivenEncyMinorType(ref strTypeXSD, ref strRelatedXSD, 1, sDiagramSQL, sServerName, sClientLoginName, sEncyName, false, ref arrSymbolDiagramRelations);
                            if (strTypeXSD != "")
                            {    
                                // Diagram element types use the Dia_ prefix, e.g. element
                                // Data_Flow has type Dia_Data_Flow. This keeps them apart from
                                // Def_ definition types that share a name.
                                xmlOutputDoc = xmlOutputDoc + "<xs:element minOccurs=\"0\" type=\"Dia_" + strDiagram + "\" maxOccurs=\"unbounded\" name=\"" + strDiagram + "\" >\n";
                                xmlOutputDoc = AddAnnotation(xmlOutputDoc, minorTypeName);
                                xmlOutputDoc = xmlOutputDoc + "</xs:element>\n";
                                strDiagramTypes = strDiagramTypes + strTypeXSD;
                                strRelatedTypes = strRelatedTypes + strRelatedXSD;
                            }
                        }
                    }
                    xmlOutputDoc = xmlOutputDoc + "</xs:sequence>\n</xs:complexType>\n" + strDiagramTypes + strRelatedTypes;
                   
                    // process to get relation (Symbol label diagram reference relation) list

                    if (arrSymbolDiagramRelations != null)
                    {
                        // Each relation is passed alone in a one-item list, so the XSD builder
                        // sees only that symbol's relation. The symbol's metadata is chosen by its
                        // type number rather than its name.
                        foreach (SymbolDiagramRelation newRel in arrSymbolDiagramRelations)
                        {
                            arrSymbolList = new ArrayList();
                            arrSymbolList.Add(newRel);
                            string minorTypeName = RestoreName(newRel.strSymbolType);
                            strTypeXSD = "";
                            strRelatedXSD = "";
                            string strEncyRSql = "Select MetaItem From MetaData Where \"Class\" = 2 and \"Type\" = '" + EscapeSqlLiteral(newRel.strSymbolTypeNumber) + "'";
                            GetXSDForGivenEncyMinorType(ref strTypeXSD, ref strRelatedXSD, 2, strEncyRSql, sServerName, sClientLoginName, sEncyName, false, ref arrSymbolList);
                            if (strTypeXSD != "")
                            {
                                strSymbolTypes = strSymbolTypes + strTypeXSD;
                                strRelatedTypes = strRelatedTypes + strRelatedXSD;
                            }
                            arrSymbolList.Clear();
                            arrSymbolList = null;
                        }
                    }
                    // Symbols node
                    if (arrSymbolDiagramRelations != null)
                    {
                        arrSymbolDiagramRelations.Clear();
                    }
                    arrSymbolDiagramRelations = null;
                    xmlOutputDoc = xmlOutputDoc + strSymbolTypes + strRelatedTypes;

                    //Symbol reference relation for diagram node

                    strTypeXSD = "";
                    strRelatedXSD = "";
                    GetRelationXSDForDiagram(ref strTypeXSD, ref strRelatedXSD, false);
                    xmlOutputDoc = xmlOutputDoc + strTypeXSD + strRelatedXSD;

                    //Symbol reference relation for symbol node

                    strTypeXSD = "";
                    strRelatedXSD = "";
                    GetRelationXSDForSymbol(ref strTypeXSD,ref strRelatedXSD, false);
                    xmlOutputDoc = xmlOutputDoc + strTypeXSD + strRelatedXSD;
 
                    // close final schema string
                    xmlOutputDoc = xmlOutputDoc + "</xs:schema>\n";

                    // Parsing the assembled text here is where malformed markup would throw. The
                    // catch then clears the document and the result falls through to 404.
                    oResultDoc.InnerXml = xmlOutputDoc;
                }
                else
                {
                    //return Invalid as its not a valid ency
                    if (bValidSchema == false)
                    {
                        // With the schema flag false, the status set by the validity check is kept
                        // and its description becomes the body. An invalid encyclopedia with the
                        // flag true falls through to the 404 below.
                        aMessage = Message.CreateMessage(MessageVersion.None, "*", WebOperationContext.Current.OutgoingResponse.StatusDescription);
                        return aMessage;
                    }
                }
            }
            catch (Exception )
            {
                oResultDoc = null;
               
            }

            if (oResultDoc != null && oResultDoc.DocumentElement != null && oResultDoc.DocumentElement.ChildNodes != null && oResultDoc.DocumentElement.ChildNodes.Count > 0)
            {
                XmlNodeReader xnr = new XmlNodeReader(oResultDoc.DocumentElement);
                aMessage = Message.CreateMessage(MessageVersion.None, "*", xnr);
            }
            else
            {
                // Unlike the endpoints above, this sets 404 unconditionally, replacing any earlier
                // status.
                WebOperationContext.Current.OutgoingResponse.SetStatusAsNotFound();
                aMessage = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");
            }

            return aMessage;
        }
          
        /// <summary>
        /// Appends an xs:annotation holding the label as appinfo. Only ampersands are escaped, e.g.
        /// R&amp;D becomes R&amp;amp;D.
        /// </summary>
        private static string AddAnnotation(string sxmloutput, string slabel)
        {
            slabel = slabel.Replace("&", "&amp;");
            sxmloutput = sxmloutput + "<xs:annotation>\n";
            sxmloutput = sxmloutput + "<xs:appinfo>\n";
            sxmloutput = sxmloutput + "<label>" + slabel + "</label>\n";
            sxmloutput = sxmloutput + "</xs:appinfo>\n";
            sxmloutput = sxmloutput + "</xs:annotation>\n";
            return sxmloutput;
        }

        /// <summary>
        /// Returns the query listing all minor-type names of one class. For an enterprise
        /// encyclopedia, the roleaccess join limits the names to those the login has access to.
        /// </summary>
        private string GetNameMetadata(string sClientLoginName,bool bEnterpriseEncy, int nClassnumber)
        {
            string sSql="";
            if (bEnterpriseEncy)
            {
                sSql = "Select M.Name  From MetaData M, roleaccess ra where ra.class = m.class and m.type = ra.type and ra.userid = '" + EscapeSqlLiteral(sClientLoginName) + "' and m.class = " + nClassnumber;
            }
            else
            {
                sSql = "Select Name From MetaData Where \"Class\" = " + nClassnumber;
            }
            return sSql;
        }
        #endregion
    }
}
