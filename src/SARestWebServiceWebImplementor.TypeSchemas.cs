/*
 * Builds an XML Schema (XSD) as one string that describes how a metadata type is laid out. It
 * fetches the type's metadata XML with GetMetadataXML, parses it, and appends schema text into a
 * string passed by ref. A class code picks the layout: 1 for a diagram with its symbol types, 2
 * for a symbol under a named diagram type, and 3 for a definition. Nested type descriptions come
 * from further GetXSDForGivenEncyMinorType calls, each driven by a SQL query on MetaData. Relation
 * sections come from the shared RelationFileParser on SARestWebServiceEntryPoint through
 * GetSection. The helpers either write a complex type inline or collect named types into a second
 * ref string.
 */
namespace SARestWebService
{
    using System.ServiceModel;
    using System.Xml;
    using System;
    using System.Xml.Serialization;
    using System.Xml.Schema;
    using System.Collections;
    using System.IO;

    /// <summary>
    /// The host for Sa REST Web service
    /// </summary>
    public partial class SARestWebServiceWebImplementor
    {
        #region Private implementation
        /// <summary>
        /// sRptOut is used twice: GetMetadataXML first fills it with metadata XML, and then the
        /// schema replaces that text. sURI becomes both the default and the target namespace.
        /// sDiagramTypeName is read only when nClass is 2. Any exception replaces the output with
        /// an Error element that holds the exception message.
        /// </summary>
        private void GetXSDForGivenMinorType(ref string sRptOut, string sSql,
                            string sServerName,
                            string sClientLoginName,
                            string sEncyName, int nClass, string sURI,
                            string sDiagramTypeName)
        {
            int i = 0;
            string sTypeName;
            string sOfTypeName;
            // Filled only in the catch block, where it becomes the error text.
            string sEx = "";
            // Used only by the class 2 branch, where it holds the Relations/Symbol section.
            System.Collections.ArrayList symboldiagram_relArray = null;
            string sTypePrefix;


            try
            {
                // An empty result means the query matched nothing, so the method returns with
                // sRptOut left as an empty string.
                GetMetadataXML(ref sRptOut, sServerName, sClientLoginName,
                    sEncyName, sSql);
                if (sRptOut == "")
                {
                    return;
                }

                // i is set to 0 here, so the following check always passes. Later i is reused to
                // hold each property's EditTypeNum.
                i = 0;
                if (i == 0)
                {
                    System.Xml.XmlDocument xDoc = new System.Xml.XmlDocument();
                    // Malformed metadata XML throws at this point and ends in the Error output.
                    xDoc.LoadXml(sRptOut);
                    XmlNode sTypeNameNode;
                    XmlNodeList xItemList;
                    // The same list is passed by ref to every nested GetXSDForGivenEncyMinorType
                    // call, so all of those calls share one list while this schema is built.
                    System.Collections.ArrayList AssociatedSymbolsArray = null;
                    // GetNamedItem returns null when the attribute is missing, so reading .Value
                    // on the next line would throw and take the error path.
                    sTypeNameNode = xDoc.FirstChild.Attributes.GetNamedItem("TypeName");
                    sTypeName = sTypeNameNode.Value;
                    sTypeName = CleanupName(sTypeName);

                    // From here on, sRptOut is rebuilt as schema text. The metadata XML survives
                    // only in xDoc.
                    sRptOut = "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\n";
                    sRptOut = sRptOut + "<xs:schema elementFormDefault=\"qualified\"";
                    // The default namespace equals the target namespace, so unprefixed type names
                    // such as Encyclopedia or Sym_X refer to types in this schema's own namespace.
                    sRptOut = sRptOut + " xmlns=\"" + sURI + "\"";
                    sRptOut = sRptOut + " targetNamespace=\"" + sURI + "\"";
                    sRptOut = sRptOut + " xmlns:xs=\"http://www.w3.org/2001/XMLSchema\">\n";
                    // The Encyclopedia element stays open for the rest of the schema. It is closed
                    // only at the end, after its name attribute.
                    sRptOut = sRptOut + "<xs:element type=\"Encyclopedia\" name=\"Encyclopedia\">\n";
                    sRptOut = sRptOut + "<xs:complexType name =\"Encyclopedia\">\n";
                    sRptOut = sRptOut + "<xs:sequence>\n";
                    // Workspace carries five required attributes and is closed straight after
                    // them.
                    sRptOut = sRptOut + "<xs:element name=\"Workspace\">\n";
                    sRptOut = sRptOut + "<xs:attribute name=\"Name\" type=\"xs:string\" use=\"required\" />";
                    sRptOut = sRptOut + "<xs:attribute name=\"ID\" type=\"xs:integer\" use=\"required\" />";
                    sRptOut = sRptOut + "<xs:attribute name=\"Baseline\" type=\"xs:string\" use=\"required\" />";
                    sRptOut = sRptOut + "<xs:attribute name=\"Description\" type=\"xs:string\" use=\"required\" />";
                    sRptOut = sRptOut + "<xs:attribute name=\"Path\" type=\"xs:string\" use=\"required\" />";
                    sRptOut = sRptOut + "</xs:element>\n";

                    // The class code chooses the container. Class 1 uses Diagrams. Class 2 uses
                    // Diagrams, then the diagram type name, then Symbols. Class 3 uses
                    // Definitions.
                    if (nClass == 1)
                    {
                        sRptOut = sRptOut + "<xs:element name=\"Diagrams\">\n";
                    }
                    else if (nClass == 2)
                    {
                        // Class 2 opens three more element, complexType and sequence levels. The
                        // block that starts at the later nClass == 2 check closes them.
                        sRptOut = sRptOut + "<xs:element name=\"Diagrams\">\n";
                        sRptOut = sRptOut + "<xs:complexType>\n";
                        sRptOut = sRptOut + "<xs:sequence>\n";
                        sRptOut = sRptOut + "<xs:element name=\"" + sDiagramTypeName + "\">\n";
                        sRptOut = sRptOut + "<xs:complexType>\n";
                        sRptOut = sRptOut + "<xs:sequence>\n";
                        sRptOut = sRptOut + "<xs:element name=\"Symbols\">\n";
                    }
                    else if (nClass == 3)
                    {
                        sRptOut = sRptOut + "<xs:element name=\"Definitions\">\n";
                    }

                    // This shell is shared by all classes. The item element is named after the
                    // cleaned type name and may repeat any number of times.
                    sRptOut = sRptOut + "<xs:complexType>\n";
                    sRptOut = sRptOut + "<xs:sequence>\n";
                    sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" name=\"" + sTypeName + "\">\n";
                    sRptOut = sRptOut + "<xs:complexType>\n";
                    sRptOut = sRptOut + "<xs:sequence>\n";

                    // Class 1 describes a diagram: the symbol types allowed on it, its relations,
                    // and three image attributes added near the end.
                    if (nClass == 1)
                    {
                        XmlNodeList _xItemList;
                        System.Collections.ArrayList AllSymbolArray = null;
                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" type=\"Symbols\" maxOccurs=\"unbounded\" name=\"Symbols\">\n";
                        // Each child MetaItem under MetaItems is taken as one symbol type of this
                        // diagram.
                        _xItemList = xDoc.SelectNodes("/MetaItem/MetaItems/MetaItem");
                        if (_xItemList != null)
                        {

                            sRptOut = sRptOut + "<xs:complexType>\n";
                            sRptOut = sRptOut + "<xs:sequence>\n";
                            foreach (XmlNode rNode in _xItemList)
                            {
                                string sSymbolRelationXSD;
                                string sSymbol4DiagramRelation;
                                string sTypeNoInString;
                                string sSymbolTypeName;

                                // Because this is set to an empty string, the check below always
                                // passes for every symbol node.
                                sSymbolRelationXSD = "";
                                sSymbol4DiagramRelation = "";
                                // The cleaned TypeName names the element. The raw TypeName feeds
                                // the annotation, and TypeNumber feeds the lookup query.
                                sSymbolTypeName = CleanupName(rNode.Attributes["TypeName"].Value);
                                sSymbol4DiagramRelation = rNode.Attributes["TypeName"].Value;
                                sTypeNoInString = rNode.Attributes["TypeNumber"].Value;

                                if (sSymbolRelationXSD == "")
                                {
                                    string sSubRptOut;
                                    string sSubRptOut1;
                                    string sSqlForGetSymbol = "";
                                    sSubRptOut = "";
                                    sSubRptOut1 = "";

                                    // Single quotes are doubled so that a quote in the value stays
                                    // inside the SQL literal. For example, a'b becomes a''b.
                                    sSqlForGetSymbol = "Select MetaItem From MetaData Where \"Class\" = 2"
                                                        + " and \"Type\" = '" + sTypeNoInString.Replace("'", "''") + "'";

                                    // The element name is the cleaned symbol name, and its type is
                                    // the same name with the Sym_ prefix.
                                    sRptOut = sRptOut + "<xs:element minOccurs=\"0\" type=\"Sym_" + sSymbolTypeName + "\" maxOccurs=\"unbounded\" name=\"" + sSymbolTypeName + "\" >\n";
                                    sRptOut = AddAnnotation(sRptOut, RestoreName(sSymbol4DiagramRelation));
                                    // The symbol's own schema text is fetched with class 2 and the
                                    // flag set to true, and then appended inside this element. The
                                    // second output, sSubRptOut1, is not used here.
                                    GetXSDForGivenEncyMinorType(ref sSubRptOut, ref sSubRptOut1, 2, sSqlForGetSymbol,
                                        sServerName, sClientLoginName, sEncyName, true, ref AssociatedSymbolsArray);
                                    if (sSubRptOut != "")
                                        sRptOut = sRptOut + sSubRptOut;

                                    sRptOut = sRptOut + "</xs:element>\n";
                                }
                            }

                            // This closes the complexType and sequence opened just before the
                            // loop. The next line closes the Symbols element itself.
                            sRptOut = sRptOut + "</xs:sequence>\n</xs:complexType>\n";
                        }
                        sRptOut = sRptOut + "</xs:element>\n";
                        // Diagram relations are written only when the relation file has a
                        // Relations/Diagram section with at least one entry.
                        AllSymbolArray = GetSection("Relations/Diagram");
                        if (AllSymbolArray != null && AllSymbolArray.Count > 0)
                        {
                            sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"Diagram_Relations \" name=\"Diagram_Relations\" >\n";
                            sRptOut = AddAnnotation(sRptOut, "Relations");
                            // With the flag true, the relation types are written inline into
                            // sRptOut, so sTypeName is not changed.
                            GetRelationXSDForDiagram(ref sRptOut, ref sTypeName, true);
                            sRptOut = sRptOut + "</xs:element>\n";
                        }
                    }
                    {

                        // Class 2 writes the Definedby element inline. Passing an empty
                        // sRelComplexType makes its type name
                        // Rel_<TypeName>_<TypeNumber>_Definedby.
                        if (nClass == 2)
                        {
                            string sSymbolDefn;
                            sSymbolDefn = "";
                            symboldiagram_relArray = null;

                            GetDefinitionXSDForSymbol(ref sRptOut, ref sSymbolDefn, sServerName, sClientLoginName, sEncyName, xDoc, true,"");

                            // Symbol relations work like diagram relations but read the
                            // Relations/Symbol section.
                            symboldiagram_relArray = GetSection("Relations/Symbol");
                            if (symboldiagram_relArray != null && symboldiagram_relArray.Count > 0)
                            {
                                sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"Symbol_Relations \" name=\"Symbol_Relations\" >\n";
                                sRptOut = AddAnnotation(sRptOut, "Relations");
                                GetRelationXSDForSymbol(ref sRptOut, ref sTypeName, true);
                                sRptOut = sRptOut + "</xs:element>\n";
                            }
                        }
                        // Every item gets these four fixed elements before its own properties.
                        sRptOut = sRptOut + "<xs:element type=\"xs:string\" name=\"Name\"/>\n";
                        sRptOut = sRptOut + "<xs:element type=\"xs:integer\" name=\"Identity\"/>\n";
                        sRptOut = sRptOut + "<xs:element type=\"xs:integer\" name=\"WorkspaceId\"/>\n";
                        sRptOut = sRptOut + "<xs:element type=\"xs:anyURI\" name=\"href\"/>\n";
                        // Each MetaProperty becomes an element named prp_ plus the cleaned Label.
                        // Its EditTypeNum chooses the XSD type or the nested structure.
                        xItemList = xDoc.SelectNodes("/MetaItem/MetaProperties/MetaProperty");
                        foreach (XmlNode rNode in xItemList)
                        {
                            string sType;
                            // This is cleared only for EditTypeNum 16. That case opens no element,
                            // so no closing tag may be written for it.
                            bool bWriteSaveNodeStatus = true;

                            sType = rNode.Attributes.GetNamedItem("Label").Value;
                            // sTypeName is reused for the property element name, which overwrites
                            // the item type name.
                            sTypeName = rNode.Attributes.GetNamedItem("Label").Value;
                            sTypeName = "prp_" + CleanupName(sTypeName);
                            // A non-numeric EditTypeNum makes Convert.ToInt16 throw, and the whole
                            // schema becomes the Error output.
                            i = System.Convert.ToInt16(rNode.Attributes.GetNamedItem("EditTypeNum").Value);
                            switch (i)
                            {
                                case 2: //string type
                                    sRptOut = sRptOut + "<xs:element type=\"xs:string\" name=\"" + sTypeName + "\">\n";
                                    sRptOut = AddAnnotation(sRptOut, sType);
                                    break;
                                case 7: //time type
                                    sRptOut = sRptOut + "<xs:element type=\"xs:time\" name=\"" + sTypeName + "\">\n";
                                    sRptOut = AddAnnotation(sRptOut, sType);
                                    break;
                                case 3:
                                    sRptOut = sRptOut + "<xs:element type=\"xs:integer\" name=\"" + sTypeName + "\">\n";
                                    sRptOut = AddAnnotation(sRptOut, sType);
                                    break;
                                // Case 8 wraps a list of referenced objects. The inner element may
                                // repeat any number of times, and its type is the prefix plus the
                                // cleaned minor type name.
                                case 8:
                                    {
                                        sOfTypeName = rNode.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        // The prefix comes from the major type name, checked
                                        // without regard to case. For example, Symbol gives Sym_.
                                        // An unknown name gives an empty prefix.
                                        sTypePrefix = GetPrefixForGivenClassName(sOfTypeName);
                                        sOfTypeName = rNode.Attributes.GetNamedItem("OfMinorTypeName").Value;
                                        sRptOut = sRptOut + "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sType);
                                        sRptOut = sRptOut + "<xs:complexType>\n";
                                        sRptOut = sRptOut + "<xs:sequence>\n";

                                        // sType keeps the raw minor name for the annotation and
                                        // the query. sOfTypeName is then cleaned for use as the
                                        // element name.
                                        sType = sOfTypeName;
                                        sOfTypeName = CleanupName(sOfTypeName);
                                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\""
                                                                + sTypePrefix + sOfTypeName + "\" name=\"" + sOfTypeName
                                                                + "\" >\n";
                                        sRptOut = AddAnnotation(sRptOut, sType);
                                        // When the cleaned name is empty, no definition is fetched
                                        // and the element stays empty.
                                        if (sOfTypeName.Length > 0)
                                        {
                                            string sSqlForGetDefinition;
                                            string sDefinition, sRelationPropDef;
                                            // The query always selects class 3 items by raw name,
                                            // whatever the major type is.
                                            sSqlForGetDefinition = "Select MetaItem From MetaData Where \"Class\" = 3"
                                                    + " and \"Name\" = '" + sType.Replace("'", "''")
                                                    + "'";
                                            sDefinition = "";
                                            sRelationPropDef = "";
                                            //get the definitions
                                            GetXSDForGivenEncyMinorType(ref sDefinition, ref sRelationPropDef, 3,
                                                sSqlForGetDefinition,
                                                sServerName, sClientLoginName, sEncyName, false, ref AssociatedSymbolsArray);
                                            // Only a non-empty definition from the nested call is
                                            // placed inside the reference element.
                                            if (sDefinition != "")
                                                sRptOut = sRptOut + sDefinition;
                                        }
                                        // This closes the inner element. The next two lines close
                                        // the wrapper's sequence and complexType, and the shared
                                        // closing after the switch closes the wrapper element.
                                        sRptOut = sRptOut + "</xs:element>\n";


                                        sRptOut = sRptOut + "</xs:sequence>\n";
                                        sRptOut = sRptOut + "</xs:complexType>\n";
                                    }
                                    break;
                                // Case 10 is built like case 8, except that the inner element may
                                // occur at most once: a single object reference.
                                case 10: //Object Reference
                                    sOfTypeName = rNode.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                    sTypePrefix = GetPrefixForGivenClassName(sOfTypeName);
                                    sOfTypeName = rNode.Attributes.GetNamedItem("OfMinorTypeName").Value;
                                    sRptOut = sRptOut + "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                    sRptOut = AddAnnotation(sRptOut, sType);
                                    sRptOut = sRptOut + "<xs:complexType>\n";
                                    sRptOut = sRptOut + "<xs:sequence>\n";

                                    sType = sOfTypeName;
                                    sOfTypeName = CleanupName(sOfTypeName);
                                    sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"1\" type=\""
                                                            + sTypePrefix + sOfTypeName + "\" name=\"" + sOfTypeName
                                                            + "\" >\n";
                                    sRptOut = AddAnnotation(sRptOut, sType);
                                    // The same empty-name guard applies here: the class 3
                                    // definition is fetched only for a non-empty cleaned name.
                                    if (sOfTypeName.Length > 0)
                                    {
                                        string sSqlForGetDefinition;
                                        string sDefinition, sRelationPropDef;
                                        sSqlForGetDefinition = "Select MetaItem From MetaData Where \"Class\" = 3"
                                                + " and \"Name\" = '" + sType.Replace("'", "''")
                                                + "'";
                                        sDefinition = "";
                                        sRelationPropDef = "";
                                        //get the definitions
                                        GetXSDForGivenEncyMinorType(ref sDefinition, ref sRelationPropDef, 3,
                                            sSqlForGetDefinition,
                                            sServerName, sClientLoginName, sEncyName, false, ref AssociatedSymbolsArray);
                                        if (sDefinition != "")
                                            sRptOut = sRptOut + sDefinition;
                                    }
                                    sRptOut = sRptOut + "</xs:element>\n";


                                    sRptOut = sRptOut + "</xs:sequence>\n";
                                    sRptOut = sRptOut + "</xs:complexType>\n";
                                    break;
                                // Case 14 writes one inner element for each RefTypes child. Every
                                // one uses the prefix from the property's major type, and each may
                                // repeat any number of times.
                                case 14:
                                    {
                                        XmlNodeList GroupChildNodeList = null;
                                        sOfTypeName = rNode.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        sTypePrefix = GetPrefixForGivenClassName(sOfTypeName);
                                        // When there are no RefTypes children, the wrapper ends up
                                        // with an empty sequence.
                                        GroupChildNodeList = rNode.SelectNodes("RefTypes");
                                        sRptOut = sRptOut + "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sType);
                                        sRptOut = sRptOut + "<xs:complexType>\n";
                                        sRptOut = sRptOut + "<xs:sequence>\n";
       
                                        foreach (XmlNode GrpChildNode in GroupChildNodeList)
                                        {
                                            // Each RefTypes child gives the minor type name, raw
                                            // for the annotation and query and cleaned for the
                                            // element name.
                                            sOfTypeName = GrpChildNode.Attributes.GetNamedItem("TypeName").Value;
                                            sType = sOfTypeName;
                                            sOfTypeName = CleanupName(sOfTypeName);
                                            sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\""
                                                                    + sTypePrefix + sOfTypeName + "\" name=\"" + sOfTypeName
                                                                    + "\">\n";
                                            sRptOut = AddAnnotation(sRptOut, sType);
                                            if (sOfTypeName.Length > 0)
                                            {
                                                string sSqlForGetDefinition;
                                                string sDefinition, sRelationPropDef;
                                                sSqlForGetDefinition = "Select MetaItem From MetaData Where \"Class\" = 3"
                                                        + " and \"Name\" = '" + sType.Replace("'", "''")
                                                        + "'";
                                                sDefinition = "";
                                                sRelationPropDef = "";
                                                //get the definitions
                                                GetXSDForGivenEncyMinorType(ref sDefinition, ref sRelationPropDef, 3,
                                                    sSqlForGetDefinition,
                                                    sServerName, sClientLoginName, sEncyName, false, ref AssociatedSymbolsArray);
                                                if (sDefinition != "")
                                                    sRptOut = sRptOut + sDefinition;
                                            }
                                            sRptOut = sRptOut + "</xs:element>\n";
                                        }
                                        sRptOut = sRptOut + "</xs:sequence>\n";
                                        sRptOut = sRptOut + "</xs:complexType>\n";
                                        break;
                                    }
                                // Case 15 is built like case 14, but each referenced type may
                                // occur at most once.
                                case 15: //Inverse reference
                                    {
                                        XmlNodeList GroupChildNodeList = null;
                                        sOfTypeName = rNode.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        sTypePrefix = GetPrefixForGivenClassName(sOfTypeName);
                                        GroupChildNodeList = rNode.SelectNodes("RefTypes");
                                        sRptOut = sRptOut + "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sType);
                                        sRptOut = sRptOut + "<xs:complexType>\n";
                                        sRptOut = sRptOut + "<xs:sequence>\n";
                                        
                                        foreach (XmlNode GrpChildNode in GroupChildNodeList)
                                        {
                                            // The name handling matches case 14: the raw TypeName
                                            // goes to the annotation and query, and the cleaned
                                            // name goes to the element.
                                            sOfTypeName = GrpChildNode.Attributes.GetNamedItem("TypeName").Value;
                                            sType = sOfTypeName;
                                            sOfTypeName = CleanupName(sOfTypeName);
                                            sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"1\" type=\""
                                                                    + sTypePrefix + sOfTypeName + "\" name=\"" + sOfTypeName
                                                                    + "\" >\n";
                                            sRptOut = AddAnnotation(sRptOut, sType);
                                            if (sOfTypeName.Length > 0)
                                            {
                                                string sSqlForGetDefinition;
                                                string sDefinition, sRelationPropDef;
                                                sSqlForGetDefinition = "Select MetaItem From MetaData Where \"Class\" = 3"
                                                        + " and \"Name\" = '" + sType.Replace("'", "''")
                                                        + "'";
                                                sDefinition = "";
                                                sRelationPropDef = "";
                                                //get the definitions
                                                GetXSDForGivenEncyMinorType(ref sDefinition, ref sRelationPropDef, 3,
                                                    sSqlForGetDefinition,
                                                    sServerName, sClientLoginName, sEncyName, false, ref AssociatedSymbolsArray);
                                                if (sDefinition != "")
                                                    sRptOut = sRptOut + sDefinition;
                                            }
                                            sRptOut = sRptOut + "</xs:element>\n";
                                        }
                                        sRptOut = sRptOut + "</xs:sequence>\n";
                                        sRptOut = sRptOut + "</xs:complexType>\n";
                                    }
                                    break;
                                // Nothing is written for EditTypeNum 16.
                                case 16:
                                    bWriteSaveNodeStatus = false;
                                    break;
                                // Any EditTypeNum not handled above, including 2, is written as a
                                // string.
                                default:
                                    sRptOut = sRptOut + "<xs:element type=\"xs:string\" name=\"" + sTypeName + "\">\n";
                                    sRptOut = AddAnnotation(sRptOut, sType);
                                    break;

                            }
                            if (bWriteSaveNodeStatus)
                            {
                                sRptOut = sRptOut + "</xs:element>\n";
                            }
                        }

                        // This closes the item's sequence. Attributes must follow the content
                        // model, which is why the image attributes come after it.
                        sRptOut = sRptOut + "</xs:sequence>\n";
                        // Only diagram items declare the three image URI attributes.
                        if (nClass == 1)
                        {
                            sRptOut = sRptOut + "\n<xs:attribute name=\"_image_jpeg\" type=\"xs:anyURI\"/>\n";
                            sRptOut = sRptOut + "\n<xs:attribute name=\"_image_png\" type=\"xs:anyURI\"/>\n";
                            sRptOut = sRptOut + "\n<xs:attribute name=\"_image_wmf\" type=\"xs:anyURI\"/>\n";
                        }
                        // These lines close the item's complexType and the item element opened in
                        // the shared shell.
                        sRptOut = sRptOut + "</xs:complexType>\n";
                        sRptOut = sRptOut + "</xs:element>\n";     //name = sTypeName

                       
                        // These lines close the container's shell and the Diagrams or Definitions
                        // container element. For class 2, they close the Symbols element instead.
                        sRptOut = sRptOut + "</xs:sequence>\n";
                        sRptOut = sRptOut + "</xs:complexType>\n";
                        sRptOut = sRptOut + "</xs:element>\n";   //type : diagram or symbol or definition
                        // These lines close the diagram type element and then the outer Diagrams
                        // element, which only class 2 opened.
                        if (nClass == 2)
                        {
                            sRptOut = sRptOut + "</xs:sequence>\n";
                            sRptOut = sRptOut + "</xs:complexType>\n";
                            sRptOut = sRptOut + "</xs:element>\n";

                            sRptOut = sRptOut + "</xs:sequence>\n";
                            sRptOut = sRptOut + "</xs:complexType>\n";
                            sRptOut = sRptOut + "</xs:element>\n";
                        }

                        // This closes the Encyclopedia element, whose name attribute follows its
                        // sequence. The Workspace element was closed right after its attributes.
                        sRptOut = sRptOut + "</xs:sequence>\n";
                        // Encyclopedia's name attribute comes after its sequence, as XSD requires.
                        sRptOut = sRptOut + "<xs:attribute name=\"name\" type=\"xs:string\" use=\"required\" />";
                        sRptOut = sRptOut + "</xs:complexType>\n";
                        sRptOut = sRptOut + "</xs:element>\n";


                        // After this line, sRptOut holds the complete schema document.
                        sRptOut = sRptOut + "</xs:schema>\n";

                    }
                }
            }
            catch (Exception ex)
            {
                // The error text replaces all output built so far, so callers get either a full
                // schema or a single Error element.
                sEx = ex.Message;
                sEx = "<Error>" + sEx + "</Error>";
                sRptOut = sEx;
            }
        }
        /// <summary>
        /// Appends a named complex type with six attributes that describe the target of a relation.
        /// The relation helpers call it both when writing inline and when writing out of line.
        /// </summary>
        private void AddRelationXSD(string relationname, ref string sRptOut)
        {
                sRptOut = sRptOut + "<xs:complexType name =\"" + relationname + "\">\n";
                sRptOut = sRptOut + "<xs:attribute type=\"xs:string\" name=\"Name\"/>\n";
                sRptOut = sRptOut + "<xs:attribute type=\"xs:string\" name=\"MajorType\"/>\n";
                sRptOut = sRptOut + "<xs:attribute type=\"xs:string\" name=\"MinorType\"/>\n";
                sRptOut = sRptOut + "<xs:attribute type=\"xs:integer\" name=\"Identity\"/>\n";
                sRptOut = sRptOut + "<xs:attribute type=\"xs:integer\" name=\"WorkspaceId\"/>\n";
                sRptOut = sRptOut + "<xs:attribute type=\"xs:anyURI\" name=\"href\"/>\n";
                sRptOut = sRptOut + "</xs:complexType>\n";
        }

        /// <summary>
        /// Returns null when no relation file parser is set. Callers test for both null and an
        /// empty count before using the result.
        /// </summary>
        private System.Collections.ArrayList GetSection(string sectionname)
        {
            // The parser is a static on SARestWebServiceEntryPoint, so every call reads the same
            // relation configuration.
            if(SARestWebServiceEntryPoint.RelationFileParser != null ){
                return SARestWebServiceEntryPoint.RelationFileParser.GetSection(sectionname);
            }

            return null;
        }
        /*This function provides the relation XSD in between diagram and diagram relation */
        private void GetRelationXSDForDiagram(ref string sRptOut, ref string sDiagramRelation, bool bIncludeXSD)
        {
            // Writes one element for each configured diagram relation inside a Diagram_Relations
            // complex type. Nothing is written when the section is missing or empty.
            System.Collections.ArrayList diagramRelationSections = null;

            //get the diagram relations
            diagramRelationSections = GetSection("Relations/Diagram");
            if (diagramRelationSections != null && diagramRelationSections.Count > 0)
            {
                // This is a named complex type. The caller has already opened the element that it
                // is written into.
                sRptOut = sRptOut + "<xs:complexType name=\"Diagram_Relations\" >\n";
                sRptOut = sRptOut + "<xs:sequence>\n";
                string sRelName, sRelationXSD, sRelationType;

                // Every entry is cast to RelationConfig, so an entry of any other type throws.
                foreach(RelationConfig relationConfig in diagramRelationSections){

                    // For example, if CleanupName turns a relation name into X, the element is
                    // named X and has type Dia_X.
                    sRelName = CleanupName(relationConfig.RelationName);

                    // With the flag true, the relation's named type is written right inside its
                    // element in sRptOut.
                    if (bIncludeXSD)
                    {
                        sRelationXSD = "Dia_" + CleanupName(relationConfig.RelationName);
                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + sRelationXSD + "\" name=\"" + sRelName + "\" >\n";
                        sRptOut = AddAnnotation(sRptOut, relationConfig.RelationName);
                        AddRelationXSD(sRelationXSD, ref sRptOut);
                        sRptOut = sRptOut + "</xs:element>\n";
                    }
                    else
                    {
                        // With the flag false, the element only refers to Dia_X. The named type
                        // definition is added to sDiagramRelation, which the caller collects
                        // separately.
                        sRelationType = "Dia_" + CleanupName(relationConfig.RelationName);
                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + sRelationType + "\" name=\"" + sRelName + "\" >\n";
                       
                        sRptOut = AddAnnotation(sRptOut, relationConfig.RelationName);
                        sRptOut = sRptOut + "</xs:element>\n";

                        AddRelationXSD(sRelationType, ref sDiagramRelation);
                    }

                }
                // These lines close the sequence and complex type opened before the loop, in both
                // modes.
                sRptOut = sRptOut + "</xs:sequence>\n";
                sRptOut = sRptOut + "</xs:complexType>\n";
            }

            
        }
        /// <summary>
        /// Mirrors the diagram version but reads Relations/Symbol and uses the Sym_ prefix. With
        /// the flag false, the named types are added to sSymbolRelation.
        /// </summary>
        private void GetRelationXSDForSymbol(ref string sRptOut, ref string sSymbolRelation, bool bIncludeXSD)
        {
            System.Collections.ArrayList symbolRelationSections = null;

            //get the symbol relations
            symbolRelationSections = GetSection("Relations/Symbol");
            if (symbolRelationSections != null && symbolRelationSections.Count > 0)
            {
                sRptOut = sRptOut + "<xs:complexType name=\"Symbol_Relations\" >\n";
                sRptOut = sRptOut + "<xs:sequence>\n";
                string sRelName, sRelationXSD, sRelationType;

                // Every entry is cast to RelationConfig, just as in the diagram version.
                foreach (RelationConfig relationConfig in symbolRelationSections)
                {  

                    sRelName = CleanupName(relationConfig.RelationName);

                    // Inline mode writes Sym_X right inside its element. The other mode only
                    // refers to Sym_X and appends the type to sSymbolRelation.
                    if (bIncludeXSD)
                    {
                        sRelationXSD = "Sym_" + CleanupName(relationConfig.RelationName);
                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + sRelationXSD + "\" name=\"" + sRelName + "\" >\n";
                        sRptOut = AddAnnotation(sRptOut, relationConfig.RelationName);
                        AddRelationXSD(sRelationXSD, ref sRptOut);
                        sRptOut = sRptOut + "</xs:element>\n";
                    }
                    else
                    {
                        sRelationType = "Sym_" + CleanupName(relationConfig.RelationName);
                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + sRelationType + "\" name=\"" + sRelName + "\" >\n";
                        sRptOut = AddAnnotation(sRptOut, relationConfig.RelationName);
                        sRptOut = sRptOut + "</xs:element>\n";

                        AddRelationXSD(sRelationType, ref sSymbolRelation);
                    }

                }
                // These lines close the Symbol_Relations complex type in both modes.
                sRptOut = sRptOut + "</xs:sequence>\n";
                sRptOut = sRptOut + "</xs:complexType>\n";
            }
        }
        /// <summary>
        /// Writes a Definedby element for a symbol whose MetaItem has a DefinedByTypeName
        /// attribute. When the attribute is absent, nothing is written. With bIncludeXSD set to
        /// true, the referenced definition is fetched as class 3 and nested inline. Otherwise, a
        /// named complex type is written into sSymbolDefn, replacing its contents. The type name is
        /// Rel_&lt;cleaned TypeName&gt;_&lt;TypeNumber&gt;_Definedby. For example, cleaned name X
        /// and number 12 give Rel_X_12_Definedby. A non-empty sRelComplexType Y gives
        /// Rel_Y_Definedby instead.
        /// </summary>
        private void GetDefinitionXSDForSymbol(ref string sRptOut, ref string sSymbolDefn,
            string sServerName, string sClientLoginName, string sEncyName, XmlDocument xTmpDoc, bool bIncludeXSD, string sRelComplexType)
        {
            XmlNode relprop;
            System.Collections.ArrayList symboldefinitions = null;

            // The XPath picks out the attribute node itself. A null result means the symbol has no
            // defining type.
            relprop = xTmpDoc.SelectSingleNode("/MetaItem/@DefinedByTypeName");
            if (relprop != null)
            {
                string sSqlForGetDefinition;
                string sRelationPropDef, sDefinitionType;
                string sDefinition;
                string sName, sOfMinorTypeName;
                string sRelationID, sRelationXSD;

                // TypeName and TypeNumber are read from the document's first child, just as the
                // caller reads the item type name.
                sName = xTmpDoc.FirstChild.Attributes.GetNamedItem("TypeName").Value;
                sRelationID = xTmpDoc.FirstChild.Attributes.GetNamedItem("TypeNumber").Value;
                sName = CleanupName(sName);
                sRelationXSD = "";
                if (sRelComplexType == "")
                    sRelationXSD = "Rel_" + sName + "_" + sRelationID + "_Definedby";
                else
                    sRelationXSD = "Rel_" + sRelComplexType + "_Definedby";

                // The Definedby element is opened in both modes and closed at the end of the
                // method.
                sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + sRelationXSD + "\" name=\"Definedby\" >\n";
                sRptOut = AddAnnotation(sRptOut, "Definedby");
                if (bIncludeXSD)
                {
                    sRptOut = sRptOut + "<xs:complexType>\n";
                    sRptOut = sRptOut + "<xs:sequence>\n";
                    // An empty DefinedByTypeName leaves an empty sequence with no definition
                    // element inside it.
                    if (relprop.Value != "")
                    {
                        sSqlForGetDefinition = "";
                        sDefinition = "";
                        sRelationPropDef = "";
                        // The lookup quotes the raw defining type name, doubling any single
                        // quotes, and asks for class 3.
                        sSqlForGetDefinition = "Select MetaItem From MetaData Where \"Class\" = 3"
                                                            + " and \"Name\" = '" + relprop.Value.Replace("'", "''")
                                                            + "'";
                        sOfMinorTypeName = CleanupName(relprop.Value);
                        // The definition element is named after the cleaned type name, and its
                        // type is the same name with the Def_ prefix.
                        sRptOut = sRptOut + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + "Def_" + sOfMinorTypeName + "\" name=\"" + sOfMinorTypeName
                                                                + "\" >\n";
                        sRptOut = AddAnnotation(sRptOut, relprop.Value);
                        // Here the list passed by ref is a fresh local, so definitions fetched
                        // here are not shared with the caller's AssociatedSymbolsArray.
                        GetXSDForGivenEncyMinorType(ref sDefinition, ref sRelationPropDef, 3,
                            sSqlForGetDefinition,
                            sServerName, sClientLoginName, sEncyName, false, ref symboldefinitions);
                        if (sDefinition != "")
                        {
                            sRptOut = sRptOut + sDefinition;
                        }

                        sRptOut = sRptOut + "</xs:element>\n";

                    }
                    sRptOut = sRptOut + "</xs:sequence>\n";
                    sRptOut = sRptOut + "</xs:complexType>\n";
                }
                else{
                    // This assignment replaces rather than appends, so sSymbolDefn holds only this
                    // one named type afterwards.
                    sSymbolDefn = "<xs:complexType name=\""+ sRelationXSD + "\" >\n";
                    sSymbolDefn = sSymbolDefn + "<xs:sequence>\n";
                    if (relprop.Value != "")
                    {
                        // In this mode, the element only refers to Def_<name>. The definition
                        // itself is not fetched.
                        sDefinitionType = CleanupName(relprop.Value);
                        sSymbolDefn = sSymbolDefn + "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"Def_" + sDefinitionType + "\" name=\"" + sDefinitionType + "\" >\n";

                        sSymbolDefn = AddAnnotation(sSymbolDefn, relprop.Value);
                        sSymbolDefn = sSymbolDefn + "</xs:element>\n";

                    }
                    sSymbolDefn = sSymbolDefn + "</xs:sequence>\n";
                    sSymbolDefn = sSymbolDefn + "</xs:complexType>\n";
                }

                // This closes the Definedby element opened above, in either mode.
                sRptOut = sRptOut + "</xs:element>\n";

            }
        }
        /// <summary>
        /// Maps class code 1 to Dia_, 2 to Sym_ and 3 to Def_. Any other code gives an empty
        /// prefix.
        /// </summary>
        private string GetPrefixForGivenClassType(int nclasstype)
        {
            string sPrefix = "";
            switch (nclasstype)
            { 
                case 1:
                    sPrefix = "Dia_";
                    break;
                case 2:
                    sPrefix = "Sym_";
                    break;
                case 3:
                    sPrefix = "Def_";
                    break;
                default:
                    break;
            }
            return sPrefix;
        }
        /// <summary>
        /// Matches the class name without regard to case through ToUpper, so diagram and DIAGRAM
        /// both give Dia_. Unmatched names give an empty prefix, and a null name throws.
        /// </summary>
        private string GetPrefixForGivenClassName(string classname)
        {
            string sPrefix = "";
            switch (classname.ToUpper())
            { 
                case "DIAGRAM":
                    sPrefix = "Dia_";
                    break;
                case "SYMBOL":
                    sPrefix = "Sym_";
                    break;
                case "DEFINITION":
                    sPrefix = "Def_";
                    break;
                default:
                    break;
            }
            return sPrefix;
        }
        /// <summary>
        /// Scans the collection in order and returns true at the first SymbolDiagramRelation whose
        /// symbol type, type number and complex type all match exactly. An empty collection gives
        /// false. Items of any other type make the foreach cast throw.
        /// </summary>
        private bool FindSymbolTypeInSymbolDiagramColl(string symboltype, string symbolminortypenumber
                            , string symbolcomplextype, ArrayList SymbolDgmColl)
        {

            bool bFound = false;
            foreach (SymbolDiagramRelation item in SymbolDgmColl)
            {
                // Ordinary string equality is used, so the comparison is case-sensitive and a null
                // field matches only a null argument.
                if ((item.strSymbolType == symboltype) &&
                    (item.strSymbolTypeNumber == symbolminortypenumber) &&
                    (item.strSymComplexType == symbolcomplextype))
                {
                    bFound = true;
                    break;
                }
            }
            return bFound;
        }
        #endregion
    }
}
