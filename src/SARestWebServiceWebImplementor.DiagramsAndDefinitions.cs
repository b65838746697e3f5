using System.Data.SqlClient;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Xml;
using sa;
using System.Collections;
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using System.ServiceModel.Activation;
using SQLDMO;

namespace SARestWebService
{
    public partial class SARestWebServiceWebImplementor
    {
        #region Diagram Actions

        /// <summary>
        /// Retrieves all the Minor types for Diagram class along with its HREFs
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Diagrams")]
        public Message GetDiagramMinorListForGivenEncy(String sServerName, String sEncyName, String sWorkspace)
        {
            //Each resource have unique URIs. This allows you to perform operations on that resource through either PUT (update), POST (Create), DELETE (Delete), or GET (Read).
            //This operation returns the list of all type resources for the diagram class (includes query string to query metadata).

            WebOperationContext wc = WebOperationContext.Current;
            String sUserName = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
            Message m1 = null;

            try
            {
                String sBaseAddress = GetBaseURIForRestService();

                string sURI = sBaseAddress + "/SQL/" + sServerName + "/" + sEncyName + "/"+sWorkspace+ "/Diagrams";

                MemoryStream mMs = new MemoryStream();
                XmlDictionaryWriter mXw = XmlDictionaryWriter.CreateTextWriter(mMs);
                mXw.WriteStartDocument();

                //check for query and create schema accordingly
                string query = sGetQuery("metadata");

                if (query == "schema")
                {
                    bool bEnterpriseEncy = false;
                    bool bValidSchema = false;
                    bool isValidEncyclopedia = IsValidEncylopedia(sServerName, sEncyName, sUserName, ref bEnterpriseEncy, ref bValidSchema);

                    if ((!isValidEncyclopedia) || (!bValidSchema))
                    {
                        m1 = Message.CreateMessage(MessageVersion.None, "*",
                              WebOperationContext.Current.OutgoingResponse.StatusDescription);
                        return m1;
                    }
                    //create xsd:schema element
                    mXw.WriteStartElement("xs:schema");
                    mXw.WriteAttributeString("elementFormDefault","qualified");                    
                    mXw.WriteAttributeString("targetNamespace", sURI);
                    mXw.WriteXmlnsAttribute("", sURI);
                    mXw.WriteXmlnsAttribute("xs", "http://www.w3.org/2001/XMLSchema");

                    //START XSD ELEMENT BLOCK
                    //create element for Encyclopedia
                    mXw.WriteStartElement("xs:element");
                    mXw.WriteAttributeString("name", "Encyclopedia");
                    mXw.WriteAttributeString("type", "Encyclopedia");
                    //end of start tag <xs:element>
                    mXw.WriteEndElement();

                    //create complex type 
                    mXw.WriteStartElement("xs:complexType");
                    mXw.WriteAttributeString("name", "Encyclopedia");
                    //create an attribute for encyclopedia 
                    mXw.WriteStartElement("xs:attribute");
                    mXw.WriteAttributeString("name", "Name");
                    mXw.WriteAttributeString("type", "xs:string");
                    mXw.WriteEndElement();

                    //create sequence 
                    mXw.WriteStartElement("xs:sequence");

                    //create elements for each diagram node 
                    //e.g for diagram node encyclopedia has element named for example FDDs
                    mXw.WriteStartElement("xs:element");
                    mXw.WriteAttributeString("name", "Diagrams");
                    mXw.WriteAttributeString("type", "Diagrams");
                    mXw.WriteAttributeString("minOccurs", "0");
                    mXw.WriteAttributeString("maxOccurs", "1");
                    mXw.WriteEndElement();

                    //end of sequence tag <xs:sequence>
                    mXw.WriteEndElement();
                    //end of complext type tag <xs:complexType> for Encyclopedia
                    mXw.WriteEndElement();

                    //END XSD ELEMENT BLOCK

                    //START XSD COMPLEX TYPE BLOCK
                    //create complex type for each diagram element
                    //e.g For FDD node in Encyclopedia element we will create its complex type
                    mXw.WriteStartElement("xs:complexType");
                    mXw.WriteAttributeString("name", "Diagrams");
                    //create sequence 
                    mXw.WriteStartElement("xs:sequence");
                    //create elements for each minor type node 
                    //e.g for FDD node there will be element node for minor type  AT_Alpha...
                    mXw.WriteStartElement("xs:element");
                    mXw.WriteAttributeString("name", "type");
                    mXw.WriteAttributeString("type", "type");
                    mXw.WriteAttributeString("minOccurs", "0");
                    mXw.WriteAttributeString("maxOccurs", "1");
                    mXw.WriteEndElement();
                    //end of sequence tag </xs:sequence>
                    mXw.WriteEndElement();
                    //end of complext type tag <xs:complexType>
                    mXw.WriteEndElement();
                    //END XSD COMPLEX TYPE BLOCK

                    //START OF TYPE COMPLEX ELEMENT BLOCK
                    //create complex type for href
                    mXw.WriteStartElement("xs:complexType");
                    mXw.WriteAttributeString("name", "type");
                    //create attribute for href
                    mXw.WriteStartElement("xs:attribute");
                    mXw.WriteAttributeString("name", "href");
                    //add attribute type anyURI
                    mXw.WriteAttributeString("type", "xs:anyURI");
                    //end of start tag <xs:attribute>
                    mXw.WriteEndElement();
                    //create attribute for name
                    mXw.WriteStartElement("xs:attribute");
                    mXw.WriteAttributeString("name", "name");
                    //add attribute type
                    mXw.WriteAttributeString("type", "xs:string");
                    //end of start tag <xs:attribute>
                    mXw.WriteEndElement();
                    //end of complext type tag <xs:complexType>
                    mXw.WriteEndElement();
                    //END OF TYPE COMPLEX ELEMENT BLOCK 


                    //end of xs:schema 
                    mXw.WriteEndElement();
                }
                else//not a schema request
                {
                    ArrayList arlTypesList = null;

                    //Create the Rest Root element (this will be populated with the ddIds and their hrefs
                    mXw.WriteStartElement("Encyclopedia");
                    mXw.WriteAttributeString("Name", sEncyName);
                    mXw.WriteStartElement("Diagrams");

                    //Issue a LibNet request to retrieve the list of all types that correspond to the given Class
                    arlTypesList = GetMinorTypeListForSpecifiedClass(sUserName, sServerName, sEncyName, (Int32)LibNetCS.SAOBJ.iOBJECT_DIAGRAM);

                    if (arlTypesList != null)
                    {
                        foreach (String sMinorType in arlTypesList)
                        {
                            //create elemnet type
                            mXw.WriteStartElement("type");
                            mXw.WriteAttributeString("name", sMinorType);
                            mXw.WriteAttributeString("href", sURI + "/" + sMinorType);
                            mXw.WriteEndElement();
                        }

                        arlTypesList.Clear();
                    }
                    else
                    {
                        m1 = Message.CreateMessage(MessageVersion.None, "*",
                               WebOperationContext.Current.OutgoingResponse.StatusDescription);
                        return m1;
                    }

                    //end of class in encyclopedia <xs:element> 
                    mXw.WriteEndElement();
                    //end of encyclopedia element <xs:element> 
                    mXw.WriteEndElement();
                }

                //End the Document
                mXw.WriteEndDocument();
                mXw.Flush();
                mMs.Position = 0;
                System.GC.Collect();
                XmlReader xr = XmlDictionaryReader.CreateTextReader(mMs, XmlDictionaryReaderQuotas.Max);
                m1 = Message.CreateMessage(MessageVersion.None, "*", xr);

            }
            catch (Exception exp)
            {
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                m1 = Message.CreateMessage(MessageVersion.None, "*", exp.Message);
            }

            return m1;
        }

        /// <summary>
        /// Returns the entire definitions for the given definition minor type
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Definitions/{sTypeName}")]
        public Message GetDefinitionInstanceListForGivenMinorType(string sServerName, string sEncyName, string sWorkSpace, string sTypeName)
        {
            //This operation returns the list of all values (of its atrributes) for the given definition type resource (includes query string to query metadata).

            WebOperationContext wc = WebOperationContext.Current;
            String sUserName = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
            Message m1 = null;

            try
            {
                string sData = string.Empty;
                string sQuery = string.Empty;

                //we have to restore xml name , beacuse unamed elements may occur in xml file name
                string sRestoredMinorType = RestoreName(sTypeName);

                String sBaseAddress = GetBaseURIForRestService();
                string sRelatedInstances = "";
                string sURI = "";

                sBaseAddress += "/SQL/" + sServerName + "/" + sEncyName + "/" + sWorkSpace;
                //add definitions element for all relative URI to be correct
                sURI = sBaseAddress + "/Definitions";

                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;

                XmlDocument xdRestXmlDocument = new XmlDocument();

                if (sGetQuery("metadata") == "schema")
                {
                    //Make an additional call to retrieve the schema Record!
                    string sMetaItemSQL = GetaMetaItemSQL(sServerName, sEncyName, sUserName, 3, sRestoredMinorType);
                    if (sMetaItemSQL != null)
                    {
                        GetXSDForGivenMinorType(ref sData, sMetaItemSQL, sServerName, sUserName, sEncyName, 3, sURI, "");

                        if (sData != string.Empty)
                        {
                            xdRestXmlDocument.InnerXml = sData;
                        }
                        else
                        {
                            //Return status for unhautorized user
                            wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                        }
                    }
                }
                else//Means its not a schema request
                {
                    string sFields = sGetQuery("fields");

                    sQuery = "TABULAR 1 { Select SAAllProps Where \"Class Number\" = 3 Where \"Type\" = \"" + CheckReportLiteral(sRestoredMinorType) + "\" IGNORECASE }";
                    RunLibnetReport(ref sData, sQuery, sUserName, sServerName, sEncyName, sWorkSpace, sTypeName, sBaseAddress);

                    if ((sData != null) && (sData.Length > 0))
                    {
                        //Create bare bones xml.
                        xdRestXmlDocument.InnerXml = sData;

                        if (sFields != null)
                        {
                            string sRelatedFields = string.Empty;
                            string sRelatedInstancesPath = "";
                            XmlNode xnResultantNode = null;
                            Message mFieldsMessage = null;
                            int iOpenBracket = sFields.IndexOf('(');
                            bool bIsShowRelativeFields = false;

                            sRelatedInstances = sTypeName;

                            mFieldsMessage = HandleEncyclopediaWorkspaceFields(sUserName, sServerName, sEncyName, sWorkSpace, sFields);
                            if (mFieldsMessage != null)
                            {
                                return mFieldsMessage;
                            }

                            if (iOpenBracket > 0)
                            {
                                sRelatedInstancesPath = sFields.Substring(0, iOpenBracket);
                                sRelatedFields = sFields.Substring(iOpenBracket);
                                bIsShowRelativeFields = true;
                            }
                            else
                            {
                                sRelatedInstancesPath = sFields;
                                sRelatedFields = sFields;
                                bIsShowRelativeFields = false;
                            }

                            if (sRelatedInstancesPath.EndsWith("/"))
                            {
                                sRelatedInstancesPath = sRelatedInstancesPath.Substring(0, sRelatedInstancesPath.Length - 1);
                            }

                            //if Relative fields are not available
                            if (bIsShowRelativeFields == false)
                            {
                                string[] seperateRootInstances = null;
                                int iNoOfSeperateRootInstances = -1;

                                seperateRootInstances = sRelatedInstancesPath.Split('/');
                                iNoOfSeperateRootInstances = seperateRootInstances.Count();

                                //if number of root instances are grether than 3 1. Encyclopedia , 2. Definition Node 3. Specific Definition Node 
                                // 4 root instance staerts from i.e specific root instance 
                                if (iNoOfSeperateRootInstances > 3)
                                {
                                    sRelatedFields = seperateRootInstances[3];
                                }

                                for (int i = 4; i < seperateRootInstances.Count(); i++)
                                {
                                    sRelatedFields += '/' + seperateRootInstances[i];
                                }
                            }

                            ProcessFields(sBaseAddress, 3, sUserName, sRelatedFields, ref xdRestXmlDocument,
                            sServerName, sEncyName, sWorkSpace, sTypeName, sRelatedInstances, ref xnResultantNode);
                        }
                    }
                }

                System.GC.Collect();
                //if complete xml is generated..
                if (xdRestXmlDocument != null && xdRestXmlDocument.DocumentElement != null
                    && xdRestXmlDocument.DocumentElement.ChildNodes != null && xdRestXmlDocument.DocumentElement.ChildNodes.Count > 0)
                {
                    XmlNodeReader xmlReader = new XmlNodeReader(xdRestXmlDocument.DocumentElement);
                    m1 = Message.CreateMessage(MessageVersion.None, "*", xmlReader);
                }
                else 
                {
                    if (wc.OutgoingResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        wc.OutgoingResponse.SetStatusAsNotFound();
                    }
                    m1 = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");

                }
            }

            catch (Exception exp)
            {
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                m1 = Message.CreateMessage(MessageVersion.None, "*", exp.Message);
            }

            return m1;
        }

        /// <summary>
        /// Returns the entire definitions for the given minor type
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Diagrams/{sTypeName}")]
        public Message GetDiagramInstanceListForGivenMinorType(string sServerName, string sEncyName, string sWorkSpace, string sTypeName)
        {
            //Each resource have unique URIs. This allows you to perform operations on that resource through either PUT (update), POST (Create), DELETE (Delete), or GET (Read).
            //This operation returns the list of all values (of its atrributes) for the given type resource (includes query string to query metadata).

            WebOperationContext wc = WebOperationContext.Current;
            string sQuery = string.Empty;
            String sUserName = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

            Message m1 = null;

            try
            {
                //we have to restore xml name , beacuse unamed elements may occur in xml file name
                string sRestoredMinorType = RestoreName(sTypeName);

                String sBaseAddress = GetBaseURIForRestService();
                string sRelatedInstances = "";

                sBaseAddress += "/SQL/" + sServerName + "/" + sEncyName + "/" + sWorkSpace;
                //add diagrams element for all relative URI to be correct
                string sURI = sBaseAddress + "/Diagrams";

                string sData = string.Empty;
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;

                XmlDocument xdRestXmlDocument = new XmlDocument();

                if (sGetQuery("metadata") == "schema")
                {
                    //Make an additional call to retrieve the schema Record!
                    string semetaItemSQL = GetaMetaItemSQL(sServerName, sEncyName, sUserName, (Int32)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sRestoredMinorType);
                    if (semetaItemSQL != null)
                    {
                        GetXSDForGivenMinorType(ref sData, semetaItemSQL, sServerName, sUserName, sEncyName, (Int32)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sURI, "");

                        if (sData != string.Empty)
                        {
                            xdRestXmlDocument.InnerXml = sData;
                        }
                        else
                        {
                            //Return status for unhautorized user
                            wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                        }
                    }
                }
                else//Means its not a schema request
                {
                    string sFields = sGetQuery("fields");

                    sQuery = "TABULAR 1 { Select SAAllProps Where \"Class Number\" = 1 Where \"Type\" = \"" + CheckReportLiteral(sRestoredMinorType) + "\" IGNORECASE }";
                    RunLibnetReport(ref sData, sQuery, sUserName, sServerName, sEncyName,sWorkSpace,sTypeName, sBaseAddress);

                    if ((sData != null) && (sData.Length > 0))
                    {
                        string sSymbolsPath = "//Encyclopedia/Diagrams/" + sTypeName + "/Symbols";
                        string sDiagramPath = "//Encyclopedia/Diagrams/" + sTypeName;

                        XmlNodeList xnDiagramList = null;
                        //Create bare bones xml
                        XmlDocument xdDiagramList = new XmlDocument();

                        xdDiagramList.LoadXml(sData);

                        xnDiagramList = xdDiagramList.SelectNodes(sDiagramPath);

                        for (int i = 0; i < xnDiagramList.Count; i++)
                        {
                            XmlNode xnDiagramNode = xnDiagramList[i];
                            XmlNode xnIdentityNode = null;
                            xnIdentityNode = xnDiagramNode.SelectSingleNode("Identity");

                            CreateDiagramImageAttr(sBaseAddress, ref xnDiagramNode);

                            if (xnIdentityNode != null)
                            {
                                string sDiaDDId = "";
                                sDiaDDId = xnDiagramNode.SelectSingleNode("Identity").InnerText;

                                //Run Libnet Report To Get symbols for given Diagram
                                string sSymbolsData = "";
                                sQuery = "TABULAR 1 { Select SAAllProps Where Class = 2 JOIN Where RELATION = \"contained in\" JOIN Where Class = 1 Where Identity =" + sDiaDDId + "}";
                                RunLibnetReport(ref sSymbolsData, sQuery, sUserName, sServerName, sEncyName, sWorkSpace, sTypeName, sBaseAddress);

                                if ((sSymbolsData != null) && (sSymbolsData.Length > 0))
                                {
                                    XmlNode xnSymbolsNode = null;
                                    //Create bare bones xml
                                    XmlDocument xdSymbolList = new XmlDocument();

                                    xdSymbolList.LoadXml(sSymbolsData);

                                    xnSymbolsNode = xdSymbolList.SelectSingleNode(sSymbolsPath);

                                    if (xnSymbolsNode != null)
                                    {
                                        CreateSymbolhrefNode(sURI, sDiaDDId, ref xnSymbolsNode);

                                        xnDiagramNode.AppendChild(xnDiagramNode.OwnerDocument.ImportNode(xnSymbolsNode, true));
                                    }
                                }
                            }
                        }

                        sData = xdDiagramList.InnerXml;
                        xdRestXmlDocument.InnerXml = sData;
                    }

                    if (sData.Length > 0)
                    {
                        //Create bare bones xml.
                        xdRestXmlDocument.InnerXml = sData;

                        if (sFields != null)
                        {
                            string sRelatedFields = string.Empty;
                            string sRelatedInstancesPath = "";
                            string sRootInstance = "";
                            string sSymbolNode = "";
                            string[] seperateRootInstances = null;
                            XmlNode xnResultantNode = null;
                            XmlNode xdSymbolNode = null;
                            Message mFieldsMessage = null;
                            int iOpenBracket;
                            int iNoOfSeperateRootInstances;
                            
                            iOpenBracket = sFields.IndexOf('(');

                            sRelatedInstances = sTypeName;
                            
                            mFieldsMessage = HandleEncyclopediaWorkspaceFields(sUserName, sServerName, sEncyName, sWorkSpace ,sFields);
                            if (mFieldsMessage != null)
                            {
                                return mFieldsMessage;
                            }

                            if (iOpenBracket > 0)
                            {
                                sRelatedInstancesPath = sFields.Substring(0, iOpenBracket);
                                sRelatedFields = sFields.Substring(iOpenBracket);
                            }
                            else
                            {
                                sRelatedInstancesPath = sFields;
                                sRelatedFields = sFields;
                            }

                            if (sRelatedInstancesPath.EndsWith("/"))
                            {
                                sRelatedInstancesPath = sRelatedInstancesPath.Substring(0, sRelatedInstancesPath.Length - 1);
                            }

                            seperateRootInstances = sRelatedInstancesPath.Split('/');
                            iNoOfSeperateRootInstances = seperateRootInstances.Count();

                            //if number of root instances are grether than 3 1. Encyclopedia , 2. Diagram Node 3. Specific Diagram Node 
                            // 4 root instance staerts from i.e specific root instance 
                            if (iNoOfSeperateRootInstances > 3)
                            {
                                sRootInstance = seperateRootInstances[3];

                                if (sData.Length > 0)
                                {
                                    string sRootChildInstance = "";
                                    if (iNoOfSeperateRootInstances > 4)
                                    {
                                        sRootChildInstance = seperateRootInstances[4];
                                    }

                                    HandleDiagramFieldRelation(sBaseAddress, sUserName, sServerName, sEncyName, sWorkSpace, xdRestXmlDocument, sRelatedFields, sRootInstance, sTypeName, (int)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sRootChildInstance);
                                }
                            }

                            if (iNoOfSeperateRootInstances > 4)
                            {
                                string sSymbolInstance = "";
                                string sSymbolField = "";
                                sSymbolNode = seperateRootInstances[4];

                                if (iNoOfSeperateRootInstances > 5)
                                {
                                    sSymbolInstance = seperateRootInstances[5];
                                }

                                if (iNoOfSeperateRootInstances > 6)
                                {
                                    sSymbolField = seperateRootInstances[6];
                                }

                                sData = HandleSpecificSymbolFieldRelation(sBaseAddress, sUserName, sServerName, sEncyName, sWorkSpace, sRelatedFields, xdRestXmlDocument.InnerXml, sTypeName, sSymbolInstance, sSymbolNode, ref xdSymbolNode, sSymbolField);
                            }
                            else
                            {
                                HandleDiagramFieldRelation(sBaseAddress, sUserName, sServerName, sEncyName, sWorkSpace, xdRestXmlDocument, sRelatedFields, "", sTypeName, (int)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, "");
                                sData = HandleAllSymbolFieldRelation(sBaseAddress, sUserName, sServerName, sEncyName, sWorkSpace, sRelatedFields, xdRestXmlDocument.InnerXml, sTypeName, "", ref xdSymbolNode, "");
                            }

                            xdRestXmlDocument.InnerXml = sData;

                            ProcessFields(sBaseAddress,(int)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sUserName, sRelatedFields, ref xdRestXmlDocument,
                            sServerName, sEncyName, sWorkSpace, sTypeName, sRelatedInstances, ref xnResultantNode);

                        }
                    }
                }

                System.GC.Collect();
                //if complete xml is generated..
                if (xdRestXmlDocument != null && xdRestXmlDocument.DocumentElement != null
                    && xdRestXmlDocument.DocumentElement.ChildNodes != null && xdRestXmlDocument.DocumentElement.ChildNodes.Count > 0)
                {
                    XmlNodeReader xmlReader = new XmlNodeReader(xdRestXmlDocument.DocumentElement);
                    m1 = Message.CreateMessage(MessageVersion.None, "*", xmlReader);
                }
                else 
                {
                    if (wc.OutgoingResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        wc.OutgoingResponse.SetStatusAsNotFound();
                    }
                    m1 = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");

                }
            }

            catch (Exception exp)
            {
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                m1 = Message.CreateMessage(MessageVersion.None, "*", exp.Message);
            }

            return m1;
        }


        /// <summary>
        /// Returns the entire definition for the given specific ddid
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Definitions/{sTypeName}/{sDDID}")]
        public Message GetDefinitionInfoForGivenDDID(String sServerName, String sEncyName, String sWorkspace, String sTypeName, String sDDID)
        {
            //Each resource have unique URIs. This allows you to perform operations on that resource through either PUT (update), POST (Create), DELETE (Delete), or GET (Read).
            //This operation returns the list of all values (of its atrributes) for the given type resource (includes query string to query metadata).

            WebOperationContext wc = WebOperationContext.Current;
            String sUserName = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

            Message m1 = null;

            try
            {
                String sData = string.Empty;

                //we have to restore xml name , beacuse unamed elements may occur in xml file name
                string sRestoredMinorType = RestoreName(sTypeName);

                String sBaseAddress = GetBaseURIForRestService();
                string sURI = "";

                sBaseAddress += "/SQL/" + sServerName + "/" + sEncyName + "/" + sWorkspace;
                //add definitions element for all relative URI to be correct
                sURI = sBaseAddress + "/Definitions";

                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;
                XmlDocument xdRestXmlDocument = new XmlDocument();

                if (sGetQuery("metadata") == "schema")
                {
                    //Make an additional call to retrieve the schema Record!
                    string sMetaItemSQL = GetaMetaItemSQL(sServerName, sEncyName, sUserName, 3, sRestoredMinorType);
                    if (sMetaItemSQL != null)
                    {
                        GetXSDForGivenMinorType(ref sData, sMetaItemSQL, sServerName, sUserName, sEncyName, 3, sURI, "");

                        if (sData != string.Empty)
                        {
                            xdRestXmlDocument.InnerXml = sData;
                        }
                        else
                        {
                            //Return status for unhautorized user
                            wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                        }
                    }
                }
                else //Means its not a schema request (deal with it)
                {
                    string sFields = sGetQuery("fields");

                    m1 = ProcessDDIDReport(sBaseAddress, 3, sUserName, sFields, sURI, ref xdRestXmlDocument, sServerName,
                                      sEncyName, sWorkspace, sTypeName, "", sDDID);
                }

                System.GC.Collect();
                //if complete xml is generated..
                if (xdRestXmlDocument != null && xdRestXmlDocument.DocumentElement != null
                    && xdRestXmlDocument.DocumentElement.ChildNodes != null && xdRestXmlDocument.DocumentElement.ChildNodes.Count > 0)
                {
                    XmlNodeReader xmlReader = new XmlNodeReader(xdRestXmlDocument.DocumentElement);
                    m1 = Message.CreateMessage(MessageVersion.None, "*", xmlReader);
                }
                else 
                {
                    if (wc.OutgoingResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        wc.OutgoingResponse.SetStatusAsNotFound();
                    }
                    m1 = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");

                }
            }

            catch (Exception exp)
            {
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                m1 = Message.CreateMessage(MessageVersion.None, "*", exp.Message);
            }

            return m1;
        }

        /// <summary>
        /// Returns the entire definitions for the given specfic ddid
        /// </summary>
        [OperationBehavior(Impersonation = ImpersonationOption.Required)]
        [OperationContract]
        [WebGet(UriTemplate = "/SQL/{sServerName}/{sEncyName}/{sWorkspace}/Diagrams/{sTypeName}/{sDDID}")]
        public Message GetDiagramInfoForGivenDDID(String sServerName, String sEncyName, String sWorkspace, String sTypeName, String sDDID)
        {
            //Each resource have unique URIs. This allows you to perform operations on that resource through either PUT (update), POST (Create), DELETE (Delete), or GET (Read).
             //This operation returns the list of all values (of its atrributes) for the given type resource (includes query string to query metadata).

            WebOperationContext wc = WebOperationContext.Current;
            String sQuery = string.Empty;
            String sUserName = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;
            Message m1 = null;

      
            try
            {
                string sData = string.Empty;

                //we have to restore xml name , beacuse unamed elements may occur in xml file name
                string sRestoredMinorType = RestoreName(sTypeName);

                String sBaseAddress = GetBaseURIForRestService();

                sBaseAddress += "/SQL/" + sServerName + "/" + sEncyName + "/" + sWorkspace;
                //add diagrams element for all relative URI to be correct
                string sURI = sBaseAddress + "/Diagrams";

                XmlDocument xdRestXmlDocument = new XmlDocument();
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.OK;

                if (sGetQuery("metadata") == "schema")
                {
                    //Make an additional call to retrieve the schema Record!
                    string sMetaItemSQL = GetaMetaItemSQL(sServerName, sEncyName, sUserName, (Int32)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sRestoredMinorType);
                    if (sMetaItemSQL != null)
                    {
                        GetXSDForGivenMinorType(ref sData, sMetaItemSQL, sServerName, sUserName, sEncyName, (Int32)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sURI, "");

                        if (sData != string.Empty)
                        {
                            xdRestXmlDocument.InnerXml = sData;
                        }
                        else
                        {
                            //Return status for unhautorized user
                            wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                        }
                    }
                }
                else//Means its not a schema request
                {
                    string sFields = sGetQuery("fields");

                    sQuery = "TABULAR 1 { Select SAAllProps Where Class = 2 JOIN Where RELATION = \"contained in\" JOIN Where Class = 1 Where Identity =" + long.Parse(sDDID) + "}";

                    m1 = ProcessDDIDReport(sBaseAddress, (int)LibNetCS.SAOBJ.iOBJECT_DIAGRAM, sUserName, sFields, sURI, ref xdRestXmlDocument, sServerName,
                                      sEncyName, sWorkspace, sTypeName, sTypeName, sDDID);


                    if (xdRestXmlDocument.InnerXml.Length > 0)
                    {
                        XmlDocument xdSymbolList = new XmlDocument();

                        //Run Libnet Report To Get symbols for given Diagram
                       
                        RunLibnetReport(ref sData, sQuery, sUserName, sServerName, sEncyName, sWorkspace, sTypeName, sBaseAddress);

                        if ((sData != null) && (sData.Length > 0))
                        {
                            String sPath = "//Encyclopedia/Diagrams/" + sTypeName;
                            String sPathWithSymbol = "//Encyclopedia/Diagrams/" + sTypeName + "/Symbols";
                            XmlNode xnDiagramNode = null;
                            XmlNode xnSymbolNode = null;
                            xnDiagramNode = xdRestXmlDocument.SelectSingleNode(sPath);
                            xnSymbolNode = null;

                            //Create Diagrams Library
                            xdSymbolList.LoadXml(sData);
                            xnSymbolNode = xdSymbolList.SelectSingleNode(sPathWithSymbol);

                            //the diagram may be stored under a different minor type, so look it up by its ddid
                            if (xnDiagramNode == null)
                            {
                                 string sRetMinorType = GetMinorTypeForGivenDDID(sUserName,sServerName,sEncyName,sWorkspace,"", sBaseAddress, sDDID);                                
                                 string soriPath = "//Encyclopedia/Diagrams/" + sRetMinorType;
                                 xnDiagramNode = xdRestXmlDocument.SelectSingleNode(soriPath);
                            }

                            CreateDiagramImageAttr(sBaseAddress, ref xnDiagramNode);
                            
                            if (xnSymbolNode != null)
                            {
                                CreateSymbolhrefNode(sURI, sDDID, ref xnSymbolNode);

                                if (xnDiagramNode != null)
                                {
                                    xnDiagramNode.AppendChild(xnDiagramNode.OwnerDocument.ImportNode(xnSymbolNode, true));
                                }
                            }
                        }

                        //Diagram Relationships
                        GetAllDiagramRelation(sBaseAddress, sUserName, sServerName, sEncyName, sWorkspace, xdRestXmlDocument, sTypeName);
                    }

                }

                System.GC.Collect();
                //if complete xml is generated..
                if (xdRestXmlDocument != null && xdRestXmlDocument.DocumentElement != null
                    && xdRestXmlDocument.DocumentElement.ChildNodes != null && xdRestXmlDocument.DocumentElement.ChildNodes.Count > 0)
                {
                    XmlNodeReader xmlReader = new XmlNodeReader(xdRestXmlDocument.DocumentElement);
                    m1 = Message.CreateMessage(MessageVersion.None, "*", xmlReader);
                }
                else 
                {
                    if (wc.OutgoingResponse.StatusCode == System.Net.HttpStatusCode.OK)
                    {
                        wc.OutgoingResponse.SetStatusAsNotFound();
                    }
                    m1 = Message.CreateMessage(MessageVersion.None, "*", "No Data Matches specified condition");

                }
            }

            catch (Exception exp)
            {
                wc.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.InternalServerError;
                m1 = Message.CreateMessage(MessageVersion.None, "*", exp.Message);
            }

            return m1;
        }

        /// <summary>
        /// Adds the JPEG, PNG and WMF image href attributes to the given diagram node.
        /// </summary>
        /// <param name="sURI">URI prefix string</param>
        /// <param name="aDiagramNode">Diagram node which receives the image attributes</param>
        private void CreateDiagramImageAttr(String sURI, ref XmlNode aDiagramNode)
        {
            XmlAttribute xaJpegAttr = null;
            XmlAttribute xaPngAttr = null;
            XmlAttribute xaWmfAttr = null;
            string sImageHref = "";

            // a diagram that was not found, or has no identity, gets no image links
            if (aDiagramNode == null || aDiagramNode.SelectSingleNode("Identity") == null)
            {
                return;
            }

            sImageHref = sURI + "/Diagrams/" + aDiagramNode.Name + "/" + aDiagramNode.SelectSingleNode("Identity").InnerXml + "/Image/JPEG";
            xaJpegAttr = (XmlAttribute)aDiagramNode.OwnerDocument.CreateNode(XmlNodeType.Attribute, "_image_jpeg", "");
            xaJpegAttr.Value = sImageHref;

            sImageHref = sURI + "/Diagrams/" + aDiagramNode.Name + "/" + aDiagramNode.SelectSingleNode("Identity").InnerXml + "/Image/PNG";
            xaPngAttr = (XmlAttribute)aDiagramNode.OwnerDocument.CreateNode(XmlNodeType.Attribute, "_image_png", "");
            xaPngAttr.Value = sImageHref;

            sImageHref = sURI + "/Diagrams/" + aDiagramNode.Name + "/" + aDiagramNode.SelectSingleNode("Identity").InnerXml + "/Image/WMF";
            xaWmfAttr = (XmlAttribute)aDiagramNode.OwnerDocument.CreateNode(XmlNodeType.Attribute, "_image_wmf", "");
            xaWmfAttr.Value = sImageHref;

            aDiagramNode.Attributes.SetNamedItem(xaJpegAttr);
            aDiagramNode.Attributes.SetNamedItem(xaPngAttr);
            aDiagramNode.Attributes.SetNamedItem(xaWmfAttr);
        }

        /// <summary>
        /// this method will create hhref nodes for given node 
        /// passed URI is used as prefix then DDID is added 
        /// to uri ,minor type and symbol id for given node 
        /// identity element it creates href attr which 
        /// can be used for fetching symbol data. 
        /// </summary>
        /// <param name="sURI">URI prefix string</param>
        /// <param name="sDiagramDDID">Diagram DDID</param>
        /// <param name="aSymbolNode">Symbol node for which symbols has to be retrieved</param>
        private static void CreateSymbolhrefNode(String sURI, String sDiagramDDID, ref XmlNode aSymbolNode)
        {

            foreach (XmlNode xnSymbol in aSymbolNode.ChildNodes)
            {
                if (xnSymbol.SelectSingleNode("Identity") != null)
                {
                    String sSymbID = xnSymbol.SelectSingleNode("Identity").InnerText;
                    string sHref = sURI + "/" + aSymbolNode.ParentNode.Name + "/" + sDiagramDDID + "/" + sSymbID;
                    XmlNode xnd = xnSymbol.OwnerDocument.CreateNode(XmlNodeType.Element, "href", "");
                    xnd.InnerText = sHref;
                    xnSymbol.AppendChild(xnd);
                }
            }
        }

        #endregion
    }
}
