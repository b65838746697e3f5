/*
 * Builds XSD schema fragments from encyclopedia metadata, renders diagram images by running a Java
 * rasterizer, fetches a diagram's WMF data or SVG path, and splits a bracketed field request into
 * FieldRequested entries. GetXSDForGivenEncyMinorType loads an item's metadata XML, replaces
 * sRptOut with a complexType for it, and for diagrams appends a symbol-list type to
 * sDiagramSymbol. For each symbol on a diagram it calls GetSymbolComplexName, which queries the
 * MetaData table and records symbol/diagram pairs in the caller's SymbolDgmColl. When a later
 * symbol call finds that list non-empty, its first entry supplies the symbol's type name.
 * GetWMFFile and GetSVGFile each run a report before reading a file, and both image methods take
 * their size options from GetImageWidthHeightOptions.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Collections;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace SARestWebService
{
    public partial class SARestWebServiceWebImplementor
    {
        #region Helper Functions

        /// <summary>
        /// Builds the XSD type name for a symbol type by counting class-2 MetaData rows whose Name
        /// equals the restored symbol name. With one row the name is "Sym_" plus the encoded type.
        /// With several rows the symbol number and diagram type are added, and annotatedvalue
        /// becomes "Type(Diagram)". With no rows it stays "Sym_" and nothing is recorded. Example:
        /// type "Process", number "12", diagram "Flow", two rows gives "Sym_Process_12_Flow". New
        /// names are appended to SymbolDgmColl unless FindSymbolTypeInSymbolDiagramColl reports a
        /// match.
        /// </summary>
        private string GetSymbolComplexName(
            string sServerName,
            string sClientLoginName,
            string sEncyName,
            string Encodesymboltype,
            string symboltypenumber,
            string EncodeDiagramType,
            ref string annotatedvalue,
            ref ArrayList SymbolDgmColl)
        {
            DbConnection conMetadata = null;
            DbCommand cmdMetaData = null;
            DbDataReader drMetaData = null;
            string strConnection = "";
            // The restored name is what the query compares against, while the encoded form is what
            // goes into the returned type name.
            string SymbolTypeName = RestoreName(Encodesymboltype);
            bool bWinSecurity = false;
            int nRowCount = 0;
            // The column names are double-quoted identifiers, and the name is bound as a parameter
            // instead of being concatenated into the text.
            string sSQL = "Select MetaItem From MetaData Where \"Class\" = 2 and \"Name\" = @Name";
            string sComplexName = "Sym_";

            try
            {
                strConnection = "";
                // SetupConnectionString fills strConnection from the server and login before the
                // connection is created.
                SetupConnectionString(ref strConnection, sServerName, sClientLoginName, ref bWinSecurity);
                conMetadata = new SqlConnection(strConnection);
                conMetadata.Open();
                // The connection opens on the server's default database, so it must switch to the
                // encyclopedia database before the query runs.
                conMetadata.ChangeDatabase(sEncyName);
                cmdMetaData = conMetadata.CreateCommand();
                cmdMetaData.CommandText = sSQL;
                DbParameter prmName = cmdMetaData.CreateParameter();
                prmName.ParameterName = "@Name";
                // ADO.NET parameters take DBNull.Value rather than null for SQL NULL, so a null
                // restored name is bound as DBNull.
                prmName.Value = (object)SymbolTypeName ?? DBNull.Value;
                cmdMetaData.Parameters.Add(prmName);
                drMetaData = cmdMetaData.ExecuteReader();
                // Only the number of matching rows is used; the MetaItem column values themselves
                // are never read.
                if (drMetaData.HasRows)
                {
                    while (drMetaData.Read())
                    {
                        ++nRowCount;
                    }
                }
                if (drMetaData != null)
                {
                    // The reader is closed here, before the connection is closed in the finally
                    // block.
                    drMetaData.Close();
                }
                if (nRowCount > 0)
                {
                    bool bSymTypeFound = false;
                    SymbolDiagramRelation SymDgmRel;
                    // More than one stored symbol type shares this name, so the number and diagram
                    // type are added to tell them apart in the schema.
                    if (nRowCount > 1)
                    {
                        sComplexName += Encodesymboltype + "_" + symboltypenumber + "_" + EncodeDiagramType;
                        annotatedvalue = SymbolTypeName + "(" + RestoreName(EncodeDiagramType) + ")";
                    }
                    else
                    {
                        sComplexName += Encodesymboltype;
                    }
                    // This lookup keeps the same symbol/diagram pair from being added to the
                    // collection twice.
                    bSymTypeFound = FindSymbolTypeInSymbolDiagramColl(Encodesymboltype, symboltypenumber, sComplexName, SymbolDgmColl);
                    if (!bSymTypeFound)
                    {
                        SymDgmRel = new SymbolDiagramRelation();
                        SymDgmRel.strSymbolType = Encodesymboltype;
                        SymDgmRel.strAssDiagramType = EncodeDiagramType;
                        SymDgmRel.strSymComplexType = sComplexName;
                        SymDgmRel.strSymbolTypeNumber = symboltypenumber;
                        SymbolDgmColl.Add(SymDgmRel);
                    }
                }
            }
            catch (Exception Err)
            {
                // The message is kept only in a local, so the method still returns whatever name
                // was built so far, possibly just "Sym_".
                string sErrorLine = Err.Message;
            }
            finally
            {
                if (conMetadata != null)
                {
                    conMetadata.Close();
                }
                // The connection is closed on every path, whether or not the query succeeded.
                conMetadata = null;
            }
            return sComplexName;
        }




        /// <summary>
        /// Runs sSql through GetMetadataXML, parses the result, and then overwrites sRptOut with an
        /// xs:complexType for the item. Class 1 is treated as a diagram and class 2 as a symbol. An
        /// empty result leaves sRptOut empty, and any exception replaces it with an &lt;Error&gt;
        /// element holding the message. sDiagramSymbol is only appended to, never reset, so
        /// symbol-list types from several calls build up in the caller's string.
        /// </summary>
        private void GetXSDForGivenEncyMinorType(
            ref string sRptOut,
            ref string sDiagramSymbol,
            int nClass,
            string sSql,
            string sServerName,
            string sClientLoginName,
            string sEncyName,
            bool bIncludeXSD,
            ref ArrayList SymbolDgmColl)
        {
            string sTypeName = "";
            string sRetVal = "";
            string sParentTypeName = "";
            string sMajorTypeName = "";
            string sDiagramSymbolName = "";
            try
            {
                GetMetadataXML(ref sRptOut, sServerName, sClientLoginName, sEncyName, sSql);
                if (sRptOut == "")//Error in connection
                {
                    return;
                }
                int nEditTypeNum;
                //XmlDocument
                XmlDocument xmlDocXML = new XmlDocument();
                xmlDocXML.LoadXml(sRptOut);

                //Get the main item name TypeName="MetaItem"
                sTypeName = xmlDocXML.FirstChild.Attributes.GetNamedItem("TypeName").Value;
                sParentTypeName = sTypeName;
                sTypeName = CleanupName(sTypeName);
                // The symbol list type is named from the cleaned name before the prefix is added.
                // A diagram "Flow" gives "Flow_Symbols", and the Symbols element below refers to that
                // name.
                sDiagramSymbolName = sTypeName + "_Symbols";//For Diagram also
                sTypeName = GetPrefixForGivenClassType(nClass) + sTypeName;
                // When a symbol is rendered without full XSD, it reuses the complex name in the
                // first SymbolDgmColl entry, so its type matches the element type written in a
                // diagram's symbol list. A null or empty list falls back to the prefixed name.
                if (!bIncludeXSD && nClass == 2)
                {    //Symbol Case only
                    if (SymbolDgmColl != null && SymbolDgmColl.Count > 0)
                    {
                        SymbolDiagramRelation SymDgmRel = (SymbolDiagramRelation)SymbolDgmColl[0];
                        sRptOut = "<xs:complexType name=\"" + SymDgmRel.strSymComplexType + "\">\n";
                    }
                    else
                    {
                        sRptOut = "<xs:complexType name=\"" + sTypeName + "\">\n";
                    }
                }
                else
                {
                    sRptOut = "<xs:complexType name=\"" + sTypeName + "\">\n";
                }
                sRptOut += "<xs:sequence>\n";
                // assign for diagram
                XmlNodeList nodeList1;
                ArrayList Relations;
                string sSymbolComplexTypeName;
                string sSymbolType;
                string sSymbolTypeNumber;
                string annotatedValue;
                XmlNodeList metaPropertiesNodeList1;
                ArrayList Relations1;
                SymbolDiagramRelation SymDgmRel1;
                string sMinorTypeNameKey;
                bool displayable;
                XmlNodeList RefTypes;
                XmlNodeList RefTypes1;
                if (nClass == 1)
                {// Diagram only
                    // A diagram gets a Symbols element typed by its symbol-list type, plus a
                    // Diagram_Relations element when the Relations/Diagram section has entries.
                    // The list type itself is written to sDiagramSymbol.
                    nodeList1 = null;
                    Relations = null;
                    sSymbolComplexTypeName = "";
                    sSymbolType = "";
                    sSymbolTypeNumber = "";
                    annotatedValue = "";
                    //Get the Symbols 
                    sRptOut += "<xs:element minOccurs=\"0\" type=\"" + sDiagramSymbolName + "\" maxOccurs=\"unbounded\" name=\"Symbols\" >\n";
                    sRptOut += "</xs:element>\n";
                    //Get Relations Node if present ... 
                    Relations = GetSection("Relations/Diagram");
                    // GetSection returns the named configuration section, and only a section with
                    // at least one entry adds the relations element.
                    if (Relations != null && Relations.Count > 0)
                    {
                        sRptOut += "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"Diagram_Relations \" name=\"Diagram_Relations\" >\n";
                        sRptOut = AddAnnotation(sRptOut, "Relations");
                        sRptOut += "</xs:element>\n";
                    }
                    //Loop for all the symbols present with diagram ... 
                    nodeList1 = xmlDocXML.SelectNodes("/MetaItem/MetaItems/MetaItem");
                    // Each MetaItem under MetaItems is a symbol type that can appear on this
                    // diagram, and each one becomes one element of the symbol-list type.
                    if (nodeList1 != null)
                    {
                        //Create a complex type element for the symbol and deifne it to be associated 
                        //with that particular symbol type node 
                        sDiagramSymbol += "<xs:complexType name=\"" + sDiagramSymbolName + "\">\n";
                        // This opens the list type in sDiagramSymbol rather than sRptOut, so it
                        // ends up as a separate top-level type alongside the diagram's own.
                        sDiagramSymbol += "<xs:sequence>\n";
                        foreach (XmlNode nodeDiagram in nodeList1)
                        {
                            // The per-symbol values are cleared at the top of each pass so nothing
                            // carries over from the previous node.
                            sSymbolComplexTypeName = "";
                            sSymbolType = "";
                            sSymbolTypeNumber = "";
                            sSymbolType = CleanupName(nodeDiagram.Attributes["TypeName"].Value);
                            annotatedValue = nodeDiagram.Attributes["TypeName"].Value;
                            // TypeNumber is passed on so GetSymbolComplexName can tell apart
                            // symbol types that share a name.
                            sSymbolTypeNumber = nodeDiagram.Attributes["TypeNumber"].Value;
                            if (sSymbolComplexTypeName == "")
                            { // To prevent repetitions 
                                // sval starts as the raw TypeName and becomes the annotation text.
                                // GetSymbolComplexName changes it only when the name is shared,
                                // for example to "Process(Flow)".
                                string sval = annotatedValue;
                                // When full XSD is requested, GetSymbolComplexName is not called.
                                // The element type is then the symbol's own type name and the
                                // annotation is the raw type name.
                                if (bIncludeXSD)
                                {
                                    // With full XSD the type is the class-2 prefix plus the
                                    // cleaned symbol name, and no database lookup happens.
                                    sSymbolComplexTypeName = GetPrefixForGivenClassType(2) + sSymbolType;
                                }
                                else
                                {
                                    sSymbolComplexTypeName = sSymbolType;
                                    // The cleaned symbol name goes in as the encoded type and the
                                    // cleaned diagram name as the diagram type, so each pair added
                                    // to SymbolDgmColl is keyed on this diagram.
                                    sSymbolComplexTypeName = GetSymbolComplexName(
                                                               sServerName,
                                                               sClientLoginName,
                                                               sEncyName,
                                                               sSymbolType,
                                                               sSymbolTypeNumber,
                                                               CleanupName(sParentTypeName),
                                                               ref sval,
                                                               ref SymbolDgmColl);
                                }
                                // The element name is always the cleaned symbol name, while its
                                // type can carry the number and diagram suffix from
                                // GetSymbolComplexName.
                                sDiagramSymbol += "<xs:element minOccurs=\"0\" type=\"" + sSymbolComplexTypeName + "\" maxOccurs=\"unbounded\" name=\"" + sSymbolType + "\" >\n";
                                sDiagramSymbol = AddAnnotation(sDiagramSymbol, sval);
                                sDiagramSymbol += "</xs:element>\n";
                            }
                        }
                        // This closes the symbol-list type after every symbol node has been
                        // written.
                        sDiagramSymbol += "</xs:sequence>\n</xs:complexType>\n";
                    }
                }
                {
                    //Add Common Elements
                    //--------------------------
                    //Add Relations Nodes to Symbol & Diagram both... 
                    {
                        // A symbol gets definition elements from GetDefinitionXSDForSymbol. It is
                        // given the complex name from the first collection entry, or "" when the
                        // collection is null or empty.
                        if (nClass == 2)
                        {// Symbol Case only
                            Relations1 = null;
                            sSymbolComplexTypeName = "";
                            if (SymbolDgmColl != null && SymbolDgmColl.Count > 0)
                            {
                                SymDgmRel1 = (SymbolDiagramRelation)SymbolDgmColl[0];
                                GetDefinitionXSDForSymbol(ref sRptOut, ref sDiagramSymbol, sServerName, sClientLoginName, sEncyName,
                                    xmlDocXML, bIncludeXSD, SymDgmRel1.strSymComplexType);
                            }
                            else
                            {
                                GetDefinitionXSDForSymbol(ref sRptOut, ref sDiagramSymbol, sServerName, sClientLoginName, sEncyName,
                                    xmlDocXML, bIncludeXSD, "");
                            }
                            //Get Relations Node if present ...
                            Relations1 = GetSection("Relations/Symbol");
                            // The Symbol_Relations element is added only when the Relations/Symbol
                            // section has entries, and its inner content is written only when full
                            // XSD is requested.
                            if (Relations1 != null && Relations1.Count > 0)
                            {
                                sRptOut += "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"Symbol_Relations \" name=\"Symbol_Relations\" >\n";
                                sRptOut = AddAnnotation(sRptOut, "Relations");
                                if (bIncludeXSD)
                                {
                                    GetRelationXSDForSymbol(ref sRptOut, ref sDiagramSymbol, true);
                                }
                                sRptOut += "</xs:element>\n";
                            }
                        }
                        // Name, Identity, WorkspaceId and href are written for both diagrams and
                        // symbols, ahead of the per-property elements.
                        sRptOut += "<xs:element type=\"xs:string\" name=\"Name\"/>\n";
                        sRptOut += "<xs:element type=\"xs:integer\" name=\"Identity\"/>\n";
                        sRptOut += "<xs:element type=\"xs:integer\" name=\"WorkspaceId\"/>\n";
                        sRptOut += "<xs:element type=\"xs:anyURI\" name=\"href\"/>\n";
                        //Loop thru all the <MetaProperties>
                        metaPropertiesNodeList1 = xmlDocXML.SelectNodes("/MetaItem/MetaProperties/MetaProperty");
                        // Each MetaProperty becomes one element named "prp_" plus its cleaned
                        // Label. Its type follows EditTypeNum. Every branch except 16 leaves the
                        // element open, and the close tag after the switch ends it.
                        foreach (XmlNode metaProperty in metaPropertiesNodeList1)
                        {
                            // These values are reset for each property so that case 8, 10, 14 or
                            // 15 data does not leak into the next one.
                            sRetVal = "";
                            sMinorTypeNameKey = "";
                            sMajorTypeName = "";
                            displayable = true;
                            // The Label is read twice: raw for the annotation, and cleaned with
                            // "prp_" in front for the element name, for example "prp_" +
                            // CleanupName("Description").
                            sRetVal = metaProperty.Attributes.GetNamedItem("Label").Value;
                            // grab the label value for results to xml, used for printing only... 
                            // assign for printing only... 
                            sTypeName = metaProperty.Attributes.GetNamedItem("Label").Value;
                            sTypeName = "prp_" + CleanupName(sTypeName);
                            // A missing EditTypeNum makes GetNamedItem return null and throws, and
                            // a non-numeric one makes Convert.ToInt16 throw. The outer catch then
                            // replaces the whole schema with an <Error> element.
                            nEditTypeNum = Convert.ToInt16(
                                metaProperty.Attributes.GetNamedItem("EditTypeNum").Value
                                );
                            // Each case opens an element and leaves it unclosed. Only case 16
                            // opens nothing and clears displayable, so the closing tag after the
                            // switch is skipped for it.
                            switch (nEditTypeNum)
                            {
                                case 2://Minor Text
                                    {
                                        sRptOut += "<xs:element type=\"xs:string\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        break;
                                    }
                                case 7://Minor Time
                                    {
                                        sRptOut += "<xs:element type=\"xs:time\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        break;
                                    }
                                case 3://Minor Integer
                                    {
                                        sRptOut += "<xs:element type=\"xs:integer\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        break;
                                    }
                                // For a set list, the child type is the prefix from
                                // OfMajorTypeName plus the cleaned OfMinorTypeName, repeated zero
                                // to unbounded times inside an anonymous complexType. For example,
                                // prefix P and minor type "Data Element" gives type P +
                                // CleanupName("Data Element").
                                case 8://Minor Set List
                                    {
                                        sMajorTypeName = metaProperty.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        annotatedValue = GetPrefixForGivenClassName(sMajorTypeName);
                                        sMajorTypeName = metaProperty.Attributes.GetNamedItem("OfMinorTypeName").Value;
                                        sMinorTypeNameKey = metaProperty.Attributes.GetNamedItem("Key").Value;
                                        sRptOut += "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        sRptOut += "<xs:complexType>\n";
                                        sRptOut += "<xs:sequence>\n";
                                        sRetVal = sMajorTypeName;
                                        sMajorTypeName = CleanupName(sMajorTypeName);
                                        //For addressing overlap with indepedent Encyclopedia elements there is a different binding namespace for 
                                        // for diagram and symbols... 
                                        sRptOut += "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + annotatedValue + sMajorTypeName + "\" name=\"" + sMajorTypeName + "\" >\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        sRptOut += "</xs:element>\n";
                                        sRptOut += "</xs:sequence>\n";
                                        // Key must equal "TRUE" exactly; any other value,
                                        // including "true", adds no Key attribute.
                                        if (sMinorTypeNameKey == "TRUE")
                                        {
                                            sRptOut += "<xs:attribute name=\"Key\" type=\"xs:string\" use=\"optional\" default=\"optional\"/>\n";
                                        }
                                        sRptOut += "</xs:complexType>\n";
                                        break;
                                    }
                                // An attribute set is built the same way as case 8, except the
                                // single child element is limited to maxOccurs 1.
                                case 10://Attribute Set
                                    {
                                        sMajorTypeName = metaProperty.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        annotatedValue = GetPrefixForGivenClassName(sMajorTypeName);
                                        sMajorTypeName = metaProperty.Attributes.GetNamedItem("OfMinorTypeName").Value;
                                        sMinorTypeNameKey = metaProperty.Attributes.GetNamedItem("Key").Value;
                                        sRptOut += "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        sRptOut += "<xs:complexType>\n";
                                        sRptOut += "<xs:sequence>\n";
                                        sRetVal = sMajorTypeName;
                                        sMajorTypeName = CleanupName(sMajorTypeName);
                                        //For addressing overlap with indepedent Encyclopedia elements there is a different binding namespace for 
                                        // for diagram and symbols... 
                                        sRptOut += "<xs:element minOccurs=\"0\" maxOccurs=\"1\" type=\"" + annotatedValue + sMajorTypeName + "\" name=\"" + sMajorTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        sRptOut += "</xs:element>\n";
                                        sRptOut += "</xs:sequence>\n";
                                        if (sMinorTypeNameKey == "TRUE")
                                        {
                                            sRptOut += "<xs:attribute name=\"Key\" type=\"xs:string\" use=\"optional\" default=\"optional\"/>\n";
                                        }
                                        sRptOut += "</xs:complexType>\n";
                                        break;
                                    }
                                // For a multi attribute, each RefTypes child becomes an unbounded
                                // element named after its own TypeName, and all of them share the
                                // prefix taken from OfMajorTypeName. With no RefTypes children the
                                // sequence stays empty.
                                case 14://Minor Multi Attribute
                                    {
                                        sMajorTypeName = metaProperty.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        annotatedValue = GetPrefixForGivenClassName(sMajorTypeName);
                                        // SelectNodes with a relative name selects only direct
                                        // child elements named RefTypes.
                                        RefTypes = metaProperty.SelectNodes("RefTypes");
                                        // assign a keyflag, this key works on the position of the minor property, not the major property 
                                        // the only caveat would be the case when duplicate minor ones may result in problems when 
                                        // ambiguous selection is made... 
                                        sMinorTypeNameKey = metaProperty.Attributes.GetNamedItem("Key").Value;
                                        sRptOut += "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        sRptOut += "<xs:complexType>\n";
                                        sRptOut += "<xs:sequence>\n";
                                        // sRetVal is reused here as each reference type's raw name
                                        // for its annotation. The property's label has already
                                        // been written above.
                                        foreach (XmlNode refType in RefTypes)
                                        {
                                            sMajorTypeName = refType.Attributes.GetNamedItem("TypeName").Value;
                                            sRetVal = sMajorTypeName;
                                            sMajorTypeName = CleanupName(sMajorTypeName);
                                            //For addressing overlap with indepedent Encyclopedia elements there is a different binding namespace for 
                                            // for diagram and symbols... 
                                            sRptOut += "<xs:element minOccurs=\"0\" maxOccurs=\"unbounded\" type=\"" + annotatedValue + sMajorTypeName + "\" name=\"" + sMajorTypeName + "\">\n";
                                            sRptOut = AddAnnotation(sRptOut, sRetVal);
                                            sRptOut += "</xs:element>\n";
                                        }
                                        sRptOut += "</xs:sequence>\n";
                                        if (sMinorTypeNameKey == "TRUE")
                                        {
                                            sRptOut += "<xs:attribute name=\"Key\" type=\"xs:string\" use=\"optional\" default=\"optional\"/>\n";
                                        }
                                        sRptOut += "</xs:complexType>\n";
                                        break;
                                    }
                                // A single attribute is built like case 14, but each reference
                                // type element allows at most one occurrence.
                                case 15://Minor Single Attribute
                                    {
                                        RefTypes1 = null;
                                        sMajorTypeName = metaProperty.Attributes.GetNamedItem("OfMajorTypeName").Value;
                                        annotatedValue = GetPrefixForGivenClassName(sMajorTypeName);
                                        RefTypes1 = metaProperty.SelectNodes("RefTypes");
                                        // assign a keyflag, this key works on the position of the minor property, not the major property 
                                        // the only caveat would be the case when duplicate minor ones may result in problems when 
                                        // ambiguous selection is made... 
                                        sMinorTypeNameKey = metaProperty.Attributes.GetNamedItem("Key").Value;
                                        sRptOut += "<xs:element minOccurs=\"1\" maxOccurs=\"1\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        sRptOut += "<xs:complexType>\n";
                                        sRptOut += "<xs:sequence>\n";
                                        foreach (XmlNode refType in RefTypes1)
                                        {
                                            sMajorTypeName = refType.Attributes.GetNamedItem("TypeName").Value;
                                            sRetVal = sMajorTypeName;
                                            sMajorTypeName = CleanupName(sMajorTypeName);
                                            //For addressing overlap with indepedent Encyclopedia elements there is a different binding namespace for 
                                            // for diagram and symbols... 
                                            sRptOut += "<xs:element minOccurs=\"0\" maxOccurs=\"1\" type=\"" + annotatedValue + sMajorTypeName + "\" name=\"" + sMajorTypeName + "\" >\n";
                                            sRptOut = AddAnnotation(sRptOut, sRetVal);
                                            sRptOut += "</xs:element>\n";
                                        }
                                        sRptOut += "</xs:sequence>\n";
                                        if (sMinorTypeNameKey == "TRUE")
                                        {
                                            sRptOut += "<xs:attribute name=\"Key\" type=\"xs:string\" use=\"optional\" default=\"optional\"/>\n";
                                        }
                                        sRptOut += "</xs:complexType>\n";
                                    }
                                    break;
                                // Case 16 writes nothing, and displayable = false keeps the shared
                                // closing tag from being written with no element open.
                                case 16://Virtual Attributes ... Not settable so discard
                                    displayable = false;
                                    break;
                                // Any EditTypeNum not listed above shares the undefined case and
                                // becomes an xs:string element.
                                default://Minor Text
                                case 1://Undefined
                                    {
                                        sRptOut += "<xs:element type=\"xs:string\" name=\"" + sTypeName + "\">\n";
                                        sRptOut = AddAnnotation(sRptOut, sRetVal);
                                        break;
                                    }
                            }
                            // This closing tag finishes the element each non-virtual case left
                            // open.
                            if (displayable)
                            {
                                sRptOut += "</xs:element>\n";
                            }
                        } //foreach (XmlNode metaProperty in metaPropertiesNodeList1)
                        // The sequence closes before any attributes, because in a complexType
                        // attribute declarations must follow the content model.
                        sRptOut += "</xs:sequence>\n";
                        // Only diagrams get the jpeg, png and wmf image link attributes.
                        if (nClass == 1)
                        {
                            sRptOut += "\n<xs:attribute name=\"_image_jpeg\" type=\"xs:anyURI\"/>\n";
                            sRptOut += "\n<xs:attribute name=\"_image_png\" type=\"xs:anyURI\"/>\n";
                            sRptOut += "\n<xs:attribute name=\"_image_wmf\" type=\"xs:anyURI\"/>\n";
                        }
                        sRptOut += "</xs:complexType>\n";
                    } //Symbol and Diagram both ...
                } //Common things between symbols and Diagram 
                //End of Common things between symbols and Diagram 
            } //End of Try 
            catch (Exception Err)
            {
                // On failure the partial schema in sRptOut is discarded, while anything already
                // appended to sDiagramSymbol is kept.
                string sErrorLine = Err.Message;
                sErrorLine = "<Error>" + sErrorLine + "</Error>";
                sRptOut = sErrorLine;
            } //End of Catch 
        } //End of above SubRoutine 

        /// <summary>
        /// Builds the extra rasterizer arguments from the DiagramImageSection configuration
        /// section, read as a Hashtable. For example, Width 800 and Height 600 give " -usrw 800 -h
        /// 600". A missing section or missing keys give "".
        /// </summary>
        private string GetImageWidthHeightOptions()
        {
            Hashtable DgmXmlMap = null;
            string sVal = "";
            string sWidth = "";
            string sHeight = "";
            string sOptions = "";
            DgmXmlMap = (Hashtable)ConfigurationManager.GetSection("DiagramImageSection");
            if (DgmXmlMap != null)
            {
                if (DgmXmlMap["Width"] != null)
                {
                    sVal = DgmXmlMap["Width"].ToString();
                    sWidth = sVal;
                }
                if (DgmXmlMap["Height"] != null)
                {
                    sVal = DgmXmlMap["Height"].ToString();
                    sHeight = sVal;
                }
                // A Height without a Width yields only " -h H", because each option is added on
                // its own.
                if (sWidth != null && sWidth != string.Empty)
                {
                    sOptions = " -usrw " + sWidth;
                }
                if (sHeight != null && sHeight != string.Empty)
                {
                    sOptions = sOptions + " -h " + sHeight;
                }
            }
            return sOptions;
        }

        /// <summary>
        /// Converts strInputFile to JPEG by running the Batik rasterizer's Main class on Java with
        /// the media type image/jpeg and any size options. The method blocks until the process
        /// exits and then returns true. Process.Start throws if the executable cannot be launched.
        /// </summary>
        private bool GetJPEGImage(
            string strInputFile,
            ref string strerrormessage)
        {
            string strClassPath = "-classpath ";
            string strSAHtmlFolder;
            string strJavaOptions;
            string strOptions;
            string strWidthHeightOptions;
            // The classpath lists three jars in mstrSAHtmlFolder, each quoted and joined with ';'.
            // Because the jar names are appended directly, the folder value has to end with a path
            // separator.
            strSAHtmlFolder = "\"" + SARestWebServiceEntryPoint.mstrSAHtmlFolder + "batik-all.jar\";\"" + SARestWebServiceEntryPoint.mstrSAHtmlFolder
                + "xml-apis-ext.jar\";\"" + SARestWebServiceEntryPoint.mstrSAHtmlFolder + "xml-apis.jar\"";
            strJavaOptions = " org.apache.batik.apps.rasterizer.Main ";
            strOptions = "";
            strWidthHeightOptions = GetImageWidthHeightOptions();
            // Both branches build the same command; the size options are appended only when they
            // are non-empty.
            if (strWidthHeightOptions == null || strWidthHeightOptions == string.Empty)
            {
                strOptions = strClassPath + strSAHtmlFolder + strJavaOptions + "\"" + strInputFile +
                    "\" -m image/jpeg";
            }
            else
            {
                strOptions = strClassPath + strSAHtmlFolder + strJavaOptions + "\"" + strInputFile +
                    "\" -m image/jpeg" + strWidthHeightOptions;
            }
            Process proc = new Process();
            proc.StartInfo.Arguments = strOptions;
            proc.StartInfo.CreateNoWindow = false;
            // UseShellExecute is false, so FileName is started directly as an executable with
            // Arguments as its command line.
            proc.StartInfo.UseShellExecute = false;
            // The configured Java path is used when that file exists; otherwise the command falls
            // back to STR_JAVA_EXE_PATH.
            if (File.Exists(SARestWebServiceEntryPoint.mstrSAJavaExePath))
            {
                LogMessage(SARestWebServiceEntryPoint.mstrSAJavaExePath + " " + strOptions);
                proc.StartInfo.FileName = SARestWebServiceEntryPoint.mstrSAJavaExePath;
            }
            else
            {
                LogMessage(SARestWebServiceEntryPoint.STR_JAVA_EXE_PATH + " " + strOptions);
                proc.StartInfo.FileName = SARestWebServiceEntryPoint.STR_JAVA_EXE_PATH;
            }
            proc.Start();
            // Waiting for exit makes sure the rasterizer has finished writing its output before
            // this method returns.
            proc.WaitForExit();
            proc.Close();
            return true;
        }

        /// <summary>
        /// Same as GetJPEGImage but with no -m option, so the rasterizer uses its default output
        /// type, PNG. This path does not log the command line.
        /// </summary>
        private bool GetPNGImage(
            string strInputFile,
            ref string strerrormessage)
        {
            string strClassPath = "-classpath ";
            string strSAHtmlFolder;
            string strJavaOptions;
            string strOptions;
            string strWidthHeightOptions;
            strSAHtmlFolder = "\"" + SARestWebServiceEntryPoint.mstrSAHtmlFolder + "batik-all.jar\";\"" + SARestWebServiceEntryPoint.mstrSAHtmlFolder
                + "xml-apis-ext.jar\";\"" + SARestWebServiceEntryPoint.mstrSAHtmlFolder + "xml-apis.jar\"";
            strJavaOptions = " org.apache.batik.apps.rasterizer.Main ";
            strOptions = "";
            strWidthHeightOptions = GetImageWidthHeightOptions();
            if (strWidthHeightOptions == null || strWidthHeightOptions == string.Empty)
            {
                strOptions = strClassPath + strSAHtmlFolder + strJavaOptions + "\"" + strInputFile + "\"";
            }
            else
            {
                strOptions = strClassPath + strSAHtmlFolder + strJavaOptions + "\"" + strInputFile + "\"" + strWidthHeightOptions;
            }
            Process proc = new Process();
            proc.StartInfo.Arguments = strOptions;
            proc.StartInfo.CreateNoWindow = false;
            proc.StartInfo.UseShellExecute = false;
            if (File.Exists(SARestWebServiceEntryPoint.mstrSAJavaExePath))
            {
                proc.StartInfo.FileName = SARestWebServiceEntryPoint.mstrSAJavaExePath;
            }
            else
            {
                proc.StartInfo.FileName = SARestWebServiceEntryPoint.STR_JAVA_EXE_PATH;
            }
            proc.Start();
            proc.WaitForExit();
            proc.Close();
            return true;
        }

        /// <summary>
        /// Looks up a diagram's DGX file name by running a report script through RunLibnetReport.
        /// The FIELD definition maps the "DGX File Name" property, and the TABULAR query selects
        /// class 1 with the given Identity. The result is "" when the report returns nothing or the
        /// node is missing.
        /// </summary>
        private string GetDGXFileName
                    (String sClientLoginName,
                    String sServer,
                    String sEncyName,
                    string sWorkspace,
                    string ddid,
                    String sXSLBasePath)
        {
            string sRetVal = "";
            String sXML = "";
            XmlNode node = null;
            XmlDocument xmlElements = new XmlDocument();
            string strTempRpt = "FIELD \"DGXFileName <-- DGXFileName\"{ SOURCE PROPERTY \"DGX File Name\"" +
                       " LENGTH 1200 TYPE MEMO LEGEND \"DGX File Name\"}";
            string sRptInput = string.Empty;

            // long.Parse makes the Identity value numeric before it is placed in the script, and
            // it throws FormatException for a non-numeric ddid, which is not caught here.
            sRptInput = strTempRpt + "\r\nTABULAR 1 { Select \"DGXFileName <-- DGXFileName\"" +
                            " Where Identity =" + long.Parse(ddid) + " Where Class = 1 }";
            RunLibnetReport(ref sRetVal, sRptInput, sClientLoginName, sServer, sEncyName, sWorkspace, "",
                sXSLBasePath);
            if (sRetVal != null && sRetVal.Length != 0)
            {
                node = null;
                xmlElements.InnerXml = sRetVal;
                // This is the report's element for the "DGX File Name" property, with each space
                // written as -spa-.
                node = xmlElements.SelectSingleNode("//prp_DGX-spa-File-spa-Name");
                if (node != null)
                {
                    sXML = node.InnerXml;
                }
            }
            xmlElements = null;
            return sXML;
        }

        /// <summary>
        /// Loads a diagram's WMF bytes from the files table into a new temp file and puts its path
        /// in strTempFile. It returns false when the DGX name is empty or no row matches.
        /// </summary>
        private bool GetWMFFile
            (string sClientLoginName,
            string sServer,
            string sEncyName,
            string workspace,
            string ddid,
            string sXSLBasePath,
            ref string strTempFile)
        {
            string fileName = "";
            fileName = GetDGXFileName(sClientLoginName, sServer, sEncyName, workspace, ddid, sXSLBasePath);
            // An empty DGX name means the report found nothing, so no database query is made.
            if (fileName != "")
            {
                bool bWinSecurity = false;
                bool isEncyclopediaEnabled = false;
                DbConnection conn = null;
                DbCommand cmd;
                string connectionString = "";
                // The stored name is the DGX file's name with the extension ".WMF", whatever the
                // case of ".dgx".
                string strWMFName = Path.ChangeExtension(fileName, ".WMF");
                string strSQL = "select data from files where name = @Name";
                isEncyclopediaEnabled = IsEncyclopediaWorkspaceEnabled(sClientLoginName, sServer, sEncyName);
                if (isEncyclopediaEnabled)
                {
                    // When the encyclopedia has workspaces enabled, the lookup is limited to that
                    // workspace's WID. A non-numeric workspace value makes long.Parse throw.
                    strSQL = "select data from files where name = @Name and WID =" + long.Parse(workspace);
                }
                SetupConnectionString(ref connectionString, sServer, sClientLoginName, ref bWinSecurity);
                conn = new SqlConnection(connectionString);
                conn.Open();
                conn.ChangeDatabase(sEncyName);
                cmd = conn.CreateCommand();
                cmd.CommandText = strSQL;
                DbParameter prmName = cmd.CreateParameter();
                prmName.ParameterName = "@Name";
                prmName.Value = strWMFName;
                cmd.Parameters.Add(prmName);
                // ExecuteScalar returns the first column of the first row, or null when no row
                // matches. A DBNull data value would make the byte[] cast throw.
                Byte[] arrBytes = (Byte[])cmd.ExecuteScalar();
                if (conn != null)
                {
                    conn.Close();
                }
                conn = null;
                // Only a missing row leads to false here; a zero-length blob still produces an
                // empty temp file and true.
                if (arrBytes == null)
                {
                    return false;
                }
                // GetTempFileName creates an empty, uniquely named file, which WriteAllBytes then
                // overwrites. The file is left in place for the caller.
                strTempFile = Path.GetTempFileName();
                File.WriteAllBytes(strTempFile, arrBytes);
                arrBytes = null;
                return true;
            }
            return false;
        }


        /// <summary>
        /// Runs a DIAGRAM report for the given Identity and reads the svglink node to build a path
        /// under mstrTempFolder. It returns true whenever the report returns text, even if svglink
        /// is missing, in which case strTempFile keeps its incoming value.
        /// </summary>
        private bool GetSVGFile
            (string sClientLoginName,
            string sServer,
            string sEncyName,
            string workspace,
            string ddid,
            string sXSLBasePath,
            ref string strTempFile)
        {
            string sRetVal = "";
            string svgFileName = "";
            string strTempRpt = "";
            XmlDocument xmlElements = new XmlDocument();
            // Unlike the DGX report, this script quotes the parsed Identity and names the class as
            // Diagram.
            strTempRpt = "TABULAR 1 { SELECT \"Name\" WHERE Class = Diagram WHERE \"Identity\" = \"" + long.Parse(ddid) + "\" DIAGRAM }";
            RunLibnetReport(ref sRetVal, strTempRpt, sClientLoginName, sServer, sEncyName, workspace, "", sXSLBasePath);
            if (sRetVal != null && sRetVal.Length != 0)
            {
                XmlNode node = null;
                xmlElements.InnerXml = sRetVal;
                node = xmlElements.SelectSingleNode("//svglink");
                if (node != null)
                {
                    // The link text is treated as a file name relative to the temp folder and
                    // joined to it with a backslash.
                    svgFileName = SARestWebServiceEntryPoint.mstrTempFolder + "\\" + node.InnerXml;
                    strTempFile = svgFileName;
                }
                xmlElements = null;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Splits a field request on '(', '|' and ')' into FieldRequested entries. No delimiter
        /// gives one entry holding the whole string, and one delimiter gives the text on each side
        /// of it. Otherwise each segment between two delimiters becomes a field. For "a(b/c|d)"
        /// this yields "b/c" with path "b", then "d" also with path "b", and the leading "a" is
        /// dropped.
        /// </summary>
        private void ParseFieldOption(string sFieldsRequested, ref ArrayList FieldRequired)
        {
            char[] delimiterTypes ={'(', '|', ')' };
            int nFirstOpenBracket = -1;
            int nLastCloseBracket = -1;
            int nHaveFound = -1;
            string sSearchPath = "";
            string sNameField = "";
            nFirstOpenBracket = sFieldsRequested.IndexOfAny(delimiterTypes);
            nLastCloseBracket = sFieldsRequested.LastIndexOfAny(delimiterTypes);
            // Both searches use the same characters, so they are either both -1 or both found.
            if (nFirstOpenBracket == -1 && nLastCloseBracket == -1)
            {
                //No Complex Type ...
                FieldRequested FR = new FieldRequested();
                FR.nFieldComplex = 0;
                FR.strFieldRequested = sFieldsRequested;
                FR.strSearchPath = "";
                FieldRequired.Add(FR);
            }
            else if (nLastCloseBracket == nFirstOpenBracket)
            {//This may not occur according to our Path Restrictions ...
                // With exactly one delimiter the string is split around it, so "a(b" gives "a" and
                // "b", and "a)" gives "a" and "".
                FieldRequested FR = new FieldRequested();
                FieldRequested FR1 = new FieldRequested();
                FR.nFieldComplex = 0;
                FR.strFieldRequested = sFieldsRequested.Substring(0, nFirstOpenBracket);
                FR.strSearchPath = "";
                FieldRequired.Add(FR);
                FR1.nFieldComplex = 0;
                FR1.strFieldRequested = sFieldsRequested.Substring(nFirstOpenBracket + 1);
                FR1.strSearchPath = "";
                FieldRequired.Add(FR1);
            }
            else
            { //Iterate and find all the returning Fields required .. 
                // Each pass reads the segment that starts just after the previous delimiter and
                // ends at the next one.
                while (nFirstOpenBracket <= nLastCloseBracket)
                {
                    int nLastPathIndex = -1;
                    nHaveFound = nFirstOpenBracket;
                    nHaveFound++;
                    nFirstOpenBracket = sFieldsRequested.IndexOfAny(delimiterTypes, nHaveFound);
                    // If no delimiter follows, the remaining text is not a complete segment and
                    // the loop stops.
                    if (nFirstOpenBracket == -1)
                        break;
                    bool bPushField = false;
                    // This segment is the text strictly between two delimiters, so it never
                    // contains '(', '|' or ')'.
                    sNameField = sFieldsRequested.Substring(nHaveFound, nFirstOpenBracket - nHaveFound);
                    FieldRequested FR = new FieldRequested();
                    // A '/' marks a path. Everything before the last '/' becomes the search path,
                    // and the field keeps its full text.
                    nLastPathIndex = sNameField.LastIndexOf("/");
                    if (nLastPathIndex == -1)
                    {
                        FR.nFieldComplex = 0;
                    }
                    else
                    {
                        sSearchPath = sFieldsRequested.Substring(nHaveFound, nFirstOpenBracket - nHaveFound);
                        // Only this second assignment matters; the search path is the part of the
                        // segment before its last '/'.
                        sSearchPath = sNameField.Substring(0, nLastPathIndex);
                        FR.nFieldComplex = 1;
                    }
                    // At '|' the search path is not cleared, so later segments in the same group
                    // inherit it. That is why "d" above gets path "b". A segment ending at '('
                    // matches neither branch and is never added.
                    if (sFieldsRequested[nFirstOpenBracket] == '|')
                    {
                        FR.strSearchPath = sSearchPath;
                        if (sSearchPath != "")
                        {
                            FR.nFieldComplex = 1;
                        }
                        if (sNameField != "")
                        {
                            FR.strFieldRequested = sNameField;
                            bPushField = true;
                        }
                    }
                    // At ')' a non-empty segment is added and the path is cleared, so the next
                    // group starts without an inherited path.
                    if (sFieldsRequested[nFirstOpenBracket] == ')')
                    {
                        FR.strSearchPath = sSearchPath;
                        if (sSearchPath != "")
                        {
                            FR.nFieldComplex = 1;
                        }
                        if (sNameField != "")
                        {
                            FR.strFieldRequested = sNameField;
                            bPushField = true;
                            sSearchPath = "";
                        }
                    }
                    if (bPushField)
                        FieldRequired.Add(FR);
                    // The loop ends once the delimiter just used is the last one in the string.
                    if (!(nLastCloseBracket > nFirstOpenBracket))
                        break;
                }
            }
        }
        #endregion Helper Functions 
    } //End of Class 
} //End of namespace 
