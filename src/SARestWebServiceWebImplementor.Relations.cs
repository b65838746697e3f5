/*
 * Adds relation and definition data from an encyclopedia repository to report XML for diagrams and
 * symbols, and builds hrefs that point at the related objects. The handlers load or receive report
 * XML and select diagram or symbol nodes with XPath built from minor types. For each chosen
 * relation configuration they run a TABULAR query through RunLibnetReport and parse the result.
 * They then append a Diagram_Relations or Symbol_Relations child holding one element per related
 * object. Relation lists come from a configuration section, filtered by substring matches against
 * the requested fields, with a fallback to a required-relations string. Workspace details come
 * from a tree read from SQL Server, or from a fixed root element when workspaces are disabled.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using System.Xml;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.ComponentModel;
using System.Configuration.Install;

namespace SARestWebService
{
    public partial class SARestWebServiceWebImplementor
    {
        /// <summary>
        /// Connection-string fragments; in SqlClient syntax "Integrated Security=SSPI" selects
        /// Windows authentication.
        /// </summary>
        string STR_SERVERTAG = "Data Source=";
        string STR_SECURITYWINSQLTAG = "Integrated Security=";
        string STR_SECURITYWINSQL = "SSPI";
        /// <summary>
        /// Works on symbols of one symbol minor type inside one diagram minor type in sRptOut,
        /// optionally adding definitions and relation lists, and copies each processed symbol under
        /// aNodeServer. Returns the changed report XML; on any exception it returns whatever xDoc
        /// held when the exception was thrown.
        /// </summary>
        private string HandleSpecificSymbolFieldRelation(string sURI,string sClientLoginName,string sServerName,string sEncyName,string sWorkspace,  string sFieldsRequested, string sRptOut, string sDiagramMinorType,  string sDefinedBy,  string sSymbolMinorType, ref XmlNode aNodeServer, string sRequiredRel)
        {
            string symbolRelationDefinition = "Symbol_Relations";
            string contains = "Definedby";
            string sHrefBase = sURI + @"/Diagrams";
            XmlDocument xDoc = new XmlDocument();
            string sHrefSearchPath;
            XmlNodeList symbolNodes;
            XmlNode anode;
            string sIdentity;
            XmlNode aNodeParentSym;
            int i;
            XmlNode aNodeSym;
            ArrayList arr;
            try
            {
                sHrefSearchPath = "";
                xDoc.LoadXml(sRptOut);

                // With diagram type "TypeA" and symbol type "TypeB" the path is
                // "//Diagrams/TypeA/Symbols/TypeB", which matches every such symbol anywhere in
                // the report.
                sHrefSearchPath = @"//Diagrams/" + sDiagramMinorType + @"/Symbols/" + sSymbolMinorType;
                symbolNodes = xDoc.SelectNodes(sHrefSearchPath);
                if (symbolNodes != null && symbolNodes.Count > 0)
                {
                    // Only the Symbols parent of the first match receives the href node; the
                    // parents of any other matches are left as they are.
                    anode = symbolNodes[0];
                    if (anode.ParentNode != null && anode.ParentNode.ParentNode != null)
                    {
                        sIdentity = "";
                        // The identity comes from the Identity child of aNodeServer's parent; when
                        // there is none, sIdentity stays empty and no href node is created.
                        if (aNodeServer != null && aNodeServer.ParentNode != null && aNodeServer.ParentNode.SelectSingleNode("Identity") != null)
                        {
                            sIdentity = aNodeServer.ParentNode.SelectSingleNode("Identity").InnerXml;
                        }
                        aNodeParentSym = anode.ParentNode;
                        if (sIdentity != "")
                        {
                            CreateSymbolhrefNode(sHrefBase, sIdentity, ref aNodeParentSym);
                        }
                    }
                }
                for (i = 0; i < symbolNodes.Count; i++)
                {
                    aNodeSym = symbolNodes[i];
                    // This is a substring test, so any requested field text containing "Definedby"
                    // turns definition lookup on, as does an exact sDefinedBy of "Definedby".
                    if (sDefinedBy == @"Definedby" || sFieldsRequested.Contains(contains))
                    {
                        GetDefinitionXMLForGivenSymbolNode(sServerName, sEncyName, sWorkspace,
                                                           sDiagramMinorType, sClientLoginName, sURI, aNodeSym);
                    }
                    if (sDefinedBy == symbolRelationDefinition || sFieldsRequested.Contains(symbolRelationDefinition))
                    {
                        arr = null;
                        // Relations are first matched as "Symbol_Relations/<name>" in the
                        // requested fields; only when none match are bare relation names searched
                        // for in sRequiredRel.
                        arr = GetSelectedRelationArraylist(sFieldsRequested, "Relations/Symbol", @"Symbol_Relations/");
                        if (arr.Count == 0)
                        {
                            arr = GetSelectedRelationArraylist(sRequiredRel, "Relations/Symbol", "");
                        }
                        foreach (RelationConfig con in arr)
                        {
                            // Class 2 is passed as the source class of the relation query for
                            // symbols.
                            GetRelationXMLForGivenSymbolNode(sClientLoginName, sServerName, sEncyName, sWorkspace, 2,
                                                             sDiagramMinorType, sURI, ref aNodeSym, con);
                        }
                    }
                    if (aNodeServer != null)
                    {
                        // ImportNode makes a deep copy in aNodeServer's document after enrichment,
                        // so the copy carries the added definition and relation children.
                        aNodeServer.AppendChild(aNodeServer.OwnerDocument.ImportNode(aNodeSym, true));
                    }
                }
            }
            catch (Exception e)
            {
                // If LoadXml itself failed, this is the XML of an empty document rather than the
                // input.
                string innerXml = xDoc.InnerXml;
                return innerXml;
            }
            return xDoc.InnerXml;
        }
        /// <summary>
        /// Like the specific-symbol handler, but it selects every Symbols container under the
        /// diagram minor type and treats each child of each container as a symbol. It returns the
        /// changed report XML, or xDoc's content as it stood when an exception was thrown.
        /// </summary>
        private string HandleAllSymbolFieldRelation(string sURI,string sClientLoginName,string sServerName,string sEncyName,string sWorkspace, string sFieldsRequested, string sRptOut ,string sDiagramMinorType, string sDefinedBy,  ref  XmlNode aNodeServer, string sRequiredRel)
        {
            string symbolRelationDefinition = "Symbol_Relations";
            string contains = "Definedby";
            string sHrefBase = sURI + @"/Diagrams";
            XmlDocument xDoc = new XmlDocument();

            string sHrefSearchPath;
            XmlNodeList symbolsNodes;
            int i;
            XmlNode anode;
            string sIdentity;
            int c1;
            XmlNode aNodeSym;

            ArrayList arr;
            try
            {
                sHrefSearchPath = "";
                xDoc.LoadXml(sRptOut);
                
                sHrefSearchPath = @"//Diagrams/" + sDiagramMinorType + @"/Symbols";
                symbolsNodes = xDoc.SelectNodes(sHrefSearchPath);
                for(i=0;i<symbolsNodes.Count;i++)
                {
                    anode = symbolsNodes[i];
                    if (anode.ParentNode != null)
                    {
                        sIdentity = "";
                        if (aNodeServer != null && aNodeServer.ParentNode != null && aNodeServer.ParentNode.SelectSingleNode("Identity")!=null)
                        {
                            sIdentity = aNodeServer.ParentNode.SelectSingleNode("Identity").InnerXml;
                        }
                        if (sIdentity != "")
                        {
                            // Unlike the specific handler, every Symbols container gets its own
                            // href node here, using the same identity taken from aNodeServer's
                            // parent.
                            CreateSymbolhrefNode(sHrefBase, sIdentity, ref anode);
                        }
                    }
                    for (c1 = 0; c1 < anode.ChildNodes.Count; c1++)
                    {
                        aNodeSym = anode.ChildNodes[c1];
                        if (sDefinedBy == @"Definedby" || sFieldsRequested.Contains(contains))
                        {
                            GetDefinitionXMLForGivenSymbolNode(sServerName, sEncyName, sWorkspace,
                                                           sDiagramMinorType, sClientLoginName, sURI, aNodeSym);
                        }
                        if (sDefinedBy == symbolRelationDefinition || sFieldsRequested.Contains(symbolRelationDefinition))
                        {
                            arr = null;
                            // The relation list does not depend on the symbol, but it is rebuilt
                            // for each child; the prefixed match comes first and sRequiredRel is
                            // the fallback when it finds nothing.
                            arr = GetSelectedRelationArraylist(sFieldsRequested, "Relations/Symbol", @"Symbol_Relations/");
                            if (arr.Count == 0)
                            {
                                arr = GetSelectedRelationArraylist(sRequiredRel, "Relations/Symbol", "");
                            }
                            foreach (RelationConfig con in arr)
                            {
                                GetRelationXMLForGivenSymbolNode(sClientLoginName, sServerName, sEncyName, sWorkspace, 2,
                                                                 sDiagramMinorType, sURI, ref aNodeSym, con);
                            }
                        }
                        if (aNodeServer != null)
                        {
                            aNodeServer.AppendChild(aNodeServer.OwnerDocument.ImportNode(aNodeSym, true));
                        }
                    }
                        
                }
            }
            catch (Exception e)
            {
                string innerXml = xDoc.InnerXml;
                return innerXml;
            }
            return xDoc.InnerXml;
        }
        /// <summary>
        /// Adds relation lists to matching diagram nodes of the caller's xDoc in place; nothing is
        /// returned. Relations are added only when sDiagramRelation is exactly "Diagram_Relations"
        /// or the requested fields contain that text.
        /// </summary>
        private void HandleDiagramFieldRelation(string sURI, string sClientLoginName,string sServerName,string sEncyName,string sWorkspace, XmlDocument xDoc, string sFieldsRequested, string sDiagramRelation, string sMinorType,int nClassType,  string sRequiredRel)
        {
            string diagramRelationDefinition = "Diagram_Relations";
            
            string xPath = "";
            XmlNode rootNode = xDoc.FirstChild;
            XmlNode diagramNode;
            XmlNodeList diagramList= null;
            ArrayList arr = null;
            
            // For "TypeA" the path is "//Diagrams/TypeA" and selects the diagram elements; for a
            // null or empty minor type it selects the Diagrams containers themselves.
            if (sMinorType != null && sMinorType != "")
            {
                xPath = @"//Diagrams/" + sMinorType;
            }
            else
            {
                xPath = "//Diagrams";
            }
            if (rootNode != null)
            {
                diagramList = rootNode.SelectNodes(xPath);
            }
            
            if (sDiagramRelation == diagramRelationDefinition || sFieldsRequested.Contains(diagramRelationDefinition))
            {
                // Same two-step selection as for symbols: "Diagram_Relations/<name>" in the
                // requested fields first, then bare names in sRequiredRel when nothing matched.
                arr = GetSelectedRelationArraylist(sFieldsRequested, "Relations/Diagram", @"Diagram_Relations/");
                if (arr.Count == 0)
                {
                    arr = GetSelectedRelationArraylist(sRequiredRel, "Relations/Diagram", "");
                }
                for (int i = 0; i < diagramList.Count ; i++)
                {
                  diagramNode = diagramList[i];
                    foreach (RelationConfig item in arr)
                    {
                        // Each configured relation is queried separately per diagram, so the work
                        // is the number of diagrams times the number of relations, each with its
                        // own report query.
                        GetRelationXMLForGivenDiagramNode(sClientLoginName,sServerName, sEncyName,sWorkspace,nClassType,sMinorType,sURI, ref diagramNode, item);
                    } //end of foreach
                }//end of for
            }//End of if
        }

        /// <summary>
        /// Adds every configured diagram relation, with no filtering by requested fields, to each
        /// diagram of the given minor type under the Encyclopedia root; the source class is fixed
        /// at 1.
        /// </summary>
        private void GetAllDiagramRelation(string sURI, string sClientLoginName, string sServerName, string sEncyName, string sWorkspace, XmlDocument xDoc, string sMinorType)
        {
            XmlNodeList diagramList=null;
            ArrayList arr =null;
            string xPath = "//Encyclopedia/Diagrams/" + sMinorType;
            diagramList = xDoc.SelectNodes(xPath);
                arr = GetSection("Relations/Diagram");
                for (int i = 0; i < diagramList.Count; i++)
                {
                    XmlNode diagramNode = diagramList[i];
                    foreach (RelationConfig item in arr)
                    {
                        GetRelationXMLForGivenDiagramNode(sClientLoginName, sServerName, sEncyName, sWorkspace, 1, sMinorType, sURI, ref diagramNode, item);
                    } //end of foreach
                }//End of for
        }

        /// <summary>
        /// Adds every configured symbol relation to each symbol of the given type inside diagrams
        /// of the given type; the source class is fixed at 2, and the symbol minor type is what
        /// reaches the report call.
        /// </summary>
        private void GetAllSymbolRelation(string sURI, string sClientLoginName, string sServerName, string sEncyName, string sWorkspace, XmlDocument xDoc, string sDgmMinorType, string sSymMinorType)
        {
            XmlNodeList symbolList = null;
            ArrayList arr = null;
            string xPath="//Encyclopedia/Diagrams/" + sDgmMinorType + "/Symbols/" + sSymMinorType;
            symbolList = xDoc.SelectNodes(xPath);
            arr = GetSection("Relations/Symbol");
            for (int i = 0; i < symbolList.Count; i++)
            {
                XmlNode symbolNode = symbolList[i];
                foreach (RelationConfig item in arr)
                {
                    GetRelationXMLForGivenSymbolNode(sClientLoginName, sServerName, sEncyName, sWorkspace, 2, sSymMinorType, sURI, ref symbolNode, item);
                } //end of foreach
            }//End of for
        }

        /// <summary>
        /// Maps a target class to the container path in a relation query result: "1" gives
        /// "//Encyclopedia/Diagrams" and "3" gives "//Encyclopedia/Definitions". Any other value,
        /// "2" included, gives the Symbols container under the given diagram type.
        /// </summary>
        private string GetNodeSearchPath(string sTargetClass, string sDiagramMinorType)
        {
            string sRootSearchPath = "//Encyclopedia/";
            if (sTargetClass == "1")
            {
                sRootSearchPath = sRootSearchPath + "Diagrams";
            }
            else if (sTargetClass == "3")
            {
                sRootSearchPath = sRootSearchPath + "Definitions";
            }
            else
            {
                // With an empty diagram type the path becomes "//Encyclopedia/Diagrams//Symbols",
                // where the double slash is a descendant step that matches Symbols at any depth
                // below Diagrams.
                sRootSearchPath = sRootSearchPath + "Diagrams/" + sDiagramMinorType + "/Symbols";
            }
            return sRootSearchPath;
        }

        /// <summary>
        /// Builds the href of a related object from sBaseURI. With minor type "TypeA" and identity
        /// 42, class "1" gives "&lt;base&gt;/Diagrams/TypeA/42" and class "3" gives
        /// "&lt;base&gt;/Definitions/TypeA/42". For class "2" a query finds the containing diagram,
        /// giving "&lt;base&gt;/Diagrams/&lt;diagramType&gt;/&lt;diagramIdentity&gt;/42". Any other
        /// class returns the base unchanged.
        /// </summary>
        private string GethrefForGivenClassIdentity(string authname, string sServer, string sEncyName, string sWorkspace, string sBaseURI, string sTargetClass, string identity, string sMinorType, string sURI)
        {
            string sHref = string.Empty;
            sHref = sBaseURI;
            if (sTargetClass == "1")
            {
                sHref = sHref + @"/Diagrams/" + sMinorType + @"/" + identity;
            }
            if (sTargetClass == "2")
            {
                string sDiagramType = "";
                string sDiagramIdentity = "";
                string sQuery;
                string sResult ="";

                // The query looks up the class 2 object by identity, follows its "contained in"
                // relation, and returns all properties of the class 1 object it reaches; the
                // identity is inserted as-is, without quotes.
                sQuery = "TABULAR 1 { WHERE Class = 2" +
                         " WHERE \"Identity\" = " + identity + "" +
                         " JOIN WHERE RELATION = \"contained in\"" +
                         " JOIN SELECT \"SAAllProps\" WHERE Class = 1 }";

                RunLibnetReport(ref sResult,sQuery,authname,sServer,sEncyName,sWorkspace, "sample", sURI);
                if (sResult.Length > 0)
                {
                    XmlDocument xDoc = new XmlDocument();
                    XmlNode xSearchNode = null;
                    
                    xDoc.LoadXml(sResult);
                    xSearchNode = xDoc.SelectSingleNode(@"/Encyclopedia/Diagrams");
                    // The first child of Diagrams is taken as the containing diagram; its element
                    // name is the diagram type and its Identity child the diagram identity.
                    if(xSearchNode.ChildNodes!=null && xSearchNode.ChildNodes[0] != null)
                    {
                        sDiagramType = xSearchNode.ChildNodes[0].Name;
                        sDiagramIdentity = xSearchNode.ChildNodes[0].SelectSingleNode("Identity").InnerXml;

                    }
                    
                }
                // When the query returns nothing, type and identity stay empty, and identity 42
                // yields "<base>/Diagrams///42".
                sHref = sHref + @"/Diagrams/" + sDiagramType + @"/" + sDiagramIdentity + @"/" + identity;//Added diagram type n iden also
            }
            if (sTargetClass == "3")
            {
                sHref = sHref + @"/Definitions/" + sMinorType + @"/" + identity;
            }
            return sHref;
        }
        
        
        /// <summary>
        /// Copies Name, Identity and WorkspaceId from the related object into attributes of the new
        /// relation element when present, then always sets MajorType to the target class and href
        /// to the given URI.
        /// </summary>
        private void AddRelationNode(string sURI, XmlNode aSearchNode, XmlNode aParentNode, string sTargetClass)
        {
            XmlNode aNode = null;
            aNode = aSearchNode.SelectSingleNode("Name");
            if (aNode != null)
            {
                CreateAttributeAndSetValue(aParentNode, "Name", aNode.InnerXml);
            }
            aNode = aSearchNode.SelectSingleNode("Identity");
            if (aNode != null)
            {
                CreateAttributeAndSetValue(aParentNode, "Identity", aNode.InnerXml);
            }
            aNode = aSearchNode.SelectSingleNode("WorkspaceId");
            if (aNode != null)
            {
                CreateAttributeAndSetValue(aParentNode, "WorkspaceId", aNode.InnerXml);
            }
            CreateAttributeAndSetValue(aParentNode, "MajorType", sTargetClass);
            CreateAttributeAndSetValue(aParentNode, "href", sURI);
            // aNode holds the WorkspaceId lookup at this point, so MinorType, taken from the
            // related element's name through RestoreName, is written only when a WorkspaceId child
            // exists.
            if (aNode != null)
            {
                CreateAttributeAndSetValue(aParentNode,"MinorType", RestoreName(aSearchNode.Name));
            }
        }
        
        /// <summary>
        /// Returns the configured relations whose prefixed name occurs anywhere in the request
        /// string. For example, "Symbol_Relations/" plus a cleaned relation name is matched as a
        /// plain substring. When nothing matches, the result is an empty list.
        /// </summary>
        private ArrayList GetSelectedRelationArraylist(string sFieldRequested, string section, string prefixsearch)
        {
            string strSearch;
            ArrayList arr = new ArrayList();
            ArrayList arr1 = null;
            
            arr1 = GetSection(section);
            
            foreach (RelationConfig item in arr1)
            {
                // With prefix "Symbol_Relations/" and cleaned name "Calls" the search text is
                // "Symbol_Relations/Calls", which also matches a request containing
                // "Symbol_Relations/CallsOut"; the result keeps the section's order.
                strSearch = prefixsearch + CleanupName(item.RelationName);
                if (sFieldRequested.Contains(strSearch))
                {
                    arr.Add(item);
                }
            }
            return arr;
        }
        /// <summary>
        /// Queries the objects linked to one diagram by one configured relation and appends an
        /// element per object under the diagram's Diagram_Relations child. It does nothing when the
        /// node is null or the relation has no target class.
        /// </summary>
        private void GetRelationXMLForGivenDiagramNode(string authname, string sServer, string sEncyName, string sWorkspace,int classtype,string sMinortype ,string sURI, ref XmlNode aDiagramNode, RelationConfig item)
        {
            string sIdentity = "";
            string sQuery = "";
            string sHrefSearchPath;
            string sRelationname = "";
            // The cleaned relation name becomes the element name of each related entry, so
            // CreateElement throws if it is not a valid XML name.
            sRelationname = CleanupName(item.RelationName);

            if (aDiagramNode != null && item.TargetClass != "")
            {
                string sResult = "";
                string sRef;
                sHrefSearchPath = "";
                sHrefSearchPath = GetNodeSearchPath(item.TargetClass,sMinortype);
                sIdentity = aDiagramNode.SelectSingleNode("Identity").InnerXml;
                // For source class 1, identity 42, relation number 7 and target class 3 the query
                // reads: TABULAR 1 { WHERE Class = 1 WHERE "Identity" = 42 JOIN WHERE "RELATION
                // NUMBER" = "7" JOIN SELECT "SAAllProps" WHERE Class = 3 }.
                sQuery = "TABULAR 1 { WHERE Class = " + classtype + "" +
                    " WHERE \"Identity\" = " + sIdentity + "" +
                    " JOIN WHERE \"RELATION NUMBER\" = \""+item.RelationNumber+"\"" +
                    " JOIN SELECT \"SAAllProps\" WHERE Class = " + item.TargetClass + " }";
                RunLibnetReport(ref sResult, sQuery, authname, sServer, sEncyName, sWorkspace,sMinortype , sURI);
                if (sResult != null && sResult.Length > 0)
                {
                    XmlNode selectNode=null;
                    XmlNode rNode=null;
                    XmlDocument xResDoc =new XmlDocument ();
                    
                    xResDoc.LoadXml(sResult);
                    selectNode = xResDoc.SelectSingleNode(sHrefSearchPath);

                    // The existing Diagram_Relations element is reused, so several relation
                    // configurations gather under one container instead of creating siblings.
                    rNode = aDiagramNode.SelectSingleNode("Diagram_Relations");
                    if (rNode == null)
                    {
                        rNode = aDiagramNode.OwnerDocument.CreateElement("Diagram_Relations");
                        aDiagramNode.AppendChild(rNode);
                    }
                    
                    // Each child of the selected container is one related object. For target class
                    // "2", building its href runs a further report query per child.
                    foreach (XmlNode selectItem in selectNode.ChildNodes)
                    {
                        String sTarIdentity = "";
                        XmlNode newNode = null;
                        sRef = string.Empty;
                        sTarIdentity = selectItem.SelectSingleNode("Identity").InnerXml;
                        sRef=GethrefForGivenClassIdentity(authname, sServer, sEncyName,sWorkspace,sURI, item.TargetClass, sTarIdentity, selectItem.Name, sURI);
                        // The element is created by the source node's owner document so that it
                        // can be appended there without importing.
                        newNode = aDiagramNode.OwnerDocument.CreateElement(sRelationname);
                        AddRelationNode(sRef,selectItem, newNode, item.TargetClass);
                        rNode.AppendChild(newNode);
                    }
                } //Node Value check
            }//itemval
        }
        /// <summary>
        /// Symbol counterpart of the diagram relation lookup. It appends entries under
        /// Symbol_Relations and passes an empty diagram type to GetNodeSearchPath, so target
        /// symbols are found at any depth below Diagrams.
        /// </summary>
        private void GetRelationXMLForGivenSymbolNode(string authname, string sServer, string sEncyName, string sWorkspace, int classtype, string sMinortype, string sURI, ref XmlNode aSymbolNode, RelationConfig item)
        {
            string sIdentity = "";
            string sQuery = "";
            string sHrefSearchPath;
            string sRelationname = CleanupName(item.RelationName);

            if (aSymbolNode != null && item.TargetClass != "")
            {
                string sResult = "";
                string sRef;
                sHrefSearchPath = "";
                sHrefSearchPath = GetNodeSearchPath(item.TargetClass,"");
                sIdentity = aSymbolNode.SelectSingleNode("Identity").InnerXml;
                sQuery = "TABULAR 1 { WHERE Class = " + classtype + "" +
                    " WHERE \"Identity\" = " + sIdentity + "" +
                    " JOIN WHERE \"RELATION NUMBER\" = \"" + item.RelationNumber + "\"" +
                    " JOIN SELECT \"SAAllProps\" WHERE Class = " + item.TargetClass + " }";
                RunLibnetReport(ref sResult, sQuery, authname, sServer, sEncyName, sWorkspace, sMinortype, sURI);
                if (sResult != null && sResult.Length > 0)
                {
                    XmlNode selectNode = null;
                    XmlNode rNode = null;
                    XmlDocument xResDoc = new XmlDocument();

                    xResDoc.LoadXml(sResult);
                    selectNode = xResDoc.SelectSingleNode(sHrefSearchPath);


                    // The Symbol_Relations container is reused when present, so repeated relation
                    // configurations accumulate under a single element.
                    rNode = aSymbolNode.SelectSingleNode("Symbol_Relations"); 
                    if (rNode == null)
                    {
                        rNode = aSymbolNode.OwnerDocument.CreateElement("Symbol_Relations");
                        aSymbolNode.AppendChild(rNode);
                    }

                    foreach (XmlNode selectItem in selectNode.ChildNodes)
                    {
                        String sTarIdentity = "";
                        XmlNode newNode=null;
                        sRef = string.Empty;
                        sTarIdentity = selectItem.SelectSingleNode("Identity").InnerXml;
                        sRef=GethrefForGivenClassIdentity(authname,sServer,sEncyName,sWorkspace, sURI,item.TargetClass, sTarIdentity, selectItem.Name, sURI);
                        newNode = aSymbolNode.OwnerDocument.CreateElement(sRelationname);
                        AddRelationNode(sRef,selectItem, newNode, item.TargetClass);
                        rNode.AppendChild(newNode);
                    }
                } //Node Value check
            }//itemval
        }
        /// <summary>
        /// Fills the caller's hashtable with the Name, Baseline, Description and Path attributes of
        /// the workspace whose ID attribute equals workspaceid exactly. When no workspace matches,
        /// or the tree is null or empty, the hashtable is left untouched.
        /// </summary>
        private void GetWorkspaceInformation(string authname, string sServer, string sEncyName, string workspaceid, Hashtable aWorkspaceinfo)
        {
            string wt = "";
            wt = GetWorkspaceTree(authname, sServer, sEncyName);
            string name;
            string baseline;
            string description;
            string path;
            if (wt != null && wt.Length > 0)
            {
                XmlDocument xDoc =new XmlDocument();
                XmlNodeList workspaceNode = null;

                xDoc.LoadXml(wt);
                workspaceNode = xDoc.SelectNodes(@"//Workspace");
                foreach (XmlNode aNode in workspaceNode)
                {
                    string ID;
                    
                    // Every Workspace element in the tree must carry an ID attribute, and a
                    // matching one must also carry all four copied attributes, or GetNamedItem
                    // returns null here.
                    ID = aNode.Attributes.GetNamedItem("ID").InnerText;
                    if (workspaceid == ID)
                    {
                        name = "";
                        name = aNode.Attributes.GetNamedItem("Name").InnerText;
                        aWorkspaceinfo["Name"] = name;
                        baseline = "";
                        baseline = aNode.Attributes.GetNamedItem("Baseline").InnerText;
                        aWorkspaceinfo["Baseline"] = baseline;
                        description = "";
                        description =aNode.Attributes.GetNamedItem("Description").InnerText;
                        aWorkspaceinfo["Description"] = description;
                        path = "";
                        path = aNode.Attributes.GetNamedItem("Path").InnerText;
                        aWorkspaceinfo["Path"] = path;
                        xDoc = null;
                    }
                }
            }
        }
        /// <summary>
        /// Returns the workspace tree XML that the database function produces for the encyclopedia,
        /// a fixed single root workspace when workspaces are not enabled, or null if the query
        /// fails.
        /// </summary>
        private string GetWorkspaceTree(string authname,string sServer, string sEncyName)
        {
            string sConnectStr="";
            string sQuery="";
            System.Data.Common.DbConnection sqlCon = null;
            System.Data.Common.DbCommand sqlCmd;
            System.Data.Common.DbDataReader sqlReader;
            bool bEnabled;
            string sRes = "";
            bool bWinSecurity = false;
            
            // Fills sConnectStr and the Windows-security flag for the server; the encyclopedia
            // database is selected after the connection opens.
            SetupConnectionString(ref sConnectStr, sServer, authname,ref bWinSecurity);
            bEnabled = IsEncyclopediaWorkspaceEnabled(authname,sServer,sEncyName);
            if (bEnabled == true)
            {
                
                sqlCon = new SqlConnection(sConnectStr);
                sqlCon.Open();
                // Switching databases after Open lets one server-level connection string serve
                // every encyclopedia.
                sqlCon.ChangeDatabase(sEncyName);
                try
                {
                    //create a command object for the query
                    sQuery = "select dbo.sasf_workspacesRetrieveTree(0)";
                    sqlCmd = sqlCon.CreateCommand();
                    sqlCmd.CommandText = sQuery;
                    sqlReader = sqlCmd.ExecuteReader();
                    if (sqlReader.HasRows)
                    {
                        // The scalar select yields one row; reading in a loop keeps the first
                        // column of the last row read.
                        while (sqlReader.Read())
                        {
                            sRes = sqlReader.GetString(0);
                        }
                    }
                    if (sqlReader != null)
                    {
                        sqlReader.Close();
                    }
                    sqlReader = null;
                    if (sqlCon != null)
                    {
                        sqlCon.Close();
                    }
                    sqlCon = null;
                    return sRes;
                }
                catch (Exception e)
                {
                    // On a query failure the connection is closed and null is returned, which
                    // GetWorkspaceInformation treats as no workspace data.
                    string sSSP=e.Message;
                    sqlCon.Close();
                    return null;
                }
            }
            else
            {
                // When workspaces are disabled, one root workspace with ID 1 stands in for the
                // whole tree, so only a workspaceid of "1" finds a match.
                return "<Workspace ID='1' Name='Root' Baseline='0' Description='' Path='\\\\Root'/>";
            }
        }
    }

    /// <summary>
    /// Plain value holder for a requested field's search path, name and complexity number; when
    /// default-constructed, the strings are null and the number is zero.
    /// </summary>
    struct FieldRequested
    {
        public string strSearchPath;
        public string strFieldRequested;
        public int nFieldComplex;
    }

    /// <summary>
    /// Plain value holder pairing a symbol type and its number with an associated diagram type and
    /// complex type; all fields are public strings that default to null.
    /// </summary>
    struct SymbolDiagramRelation
    {
        public string strSymbolType;
        public string strSymbolTypeNumber;
        public string strAssDiagramType;
        public string strSymComplexType;
    }
}
