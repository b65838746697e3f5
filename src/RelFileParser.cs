/*
 * Reads an XML relation file into two lists of RelationConfig, one for /Relations/Diagram and one
 * for /Relations/Symbol. The constructor only stores the path and creates empty lists, so
 * ParseFile must run before the lists hold anything. GetSection then hands back one of the lists
 * by section name. Each element child of a section becomes one entry built from its Description,
 * Number and TargetClassNumber attributes.
 */
using System;
using System.Collections;
using System.Xml;

namespace SARestWebService
{
    public class RelFileParser
    {
        private String _relationconfig;

        public String RelationConfig
        {
            get { return _relationconfig; }
            set { _relationconfig = value; }
        }
        private ArrayList _diagramrelconfig;

        public ArrayList DiagramRelations
        {
            get { return _diagramrelconfig; }
            set { _diagramrelconfig = value; }
        }
        private ArrayList _symbolrelconfig;

        public ArrayList SymbolRelations
        {
            get { return _symbolrelconfig; }
            set { _symbolrelconfig = value; }
        }


        public RelFileParser(String file)
        {

            _relationconfig = file;

            _symbolrelconfig = new ArrayList();
            _diagramrelconfig = new ArrayList();
        }

        /// <summary>
        /// The name must match exactly, with no leading slash, so "/Relations/Diagram" or any other
        /// name gives null.
        /// </summary>
        public ArrayList GetSection(String SectionName)
        {
            if (SectionName == @"Relations/Diagram")
            {
                return _diagramrelconfig;
            }
            if (SectionName == @"Relations/Symbol")
            {
                return _symbolrelconfig;
            }
            return null;
        }

        /// <summary>
        /// Entries are appended to the existing lists, so a second call adds every entry again.
        /// </summary>
        public void ParseFile()
        {
            try
            {

                XmlDocument doc = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities.
                doc.XmlResolver = null;

                if (doc != null)
                {
                    XmlNode diagrelnode = null;
                    XmlNode symbolrelnode = null;

                    // A missing file, a missing section (SelectSingleNode then gives null) or a
                    // missing attribute throws, and the empty catch swallows it. The lists keep
                    // whatever was added before the failure.
                    doc.Load(_relationconfig);
                    diagrelnode = doc.SelectSingleNode(@"/Relations/Diagram");
                    symbolrelnode = doc.SelectSingleNode(@"/Relations/Symbol");

                    RelationConfig relationconfig;

                    // Only the element children are read; comments and text nodes under the
                    // section are passed over.
                    foreach (XmlNode diagvalnode in diagrelnode.SelectNodes("*"))
                    {
                        relationconfig = FillRelationInfo(diagvalnode);
                        _diagramrelconfig.Add(relationconfig);
                    }

                    foreach (XmlNode symbvalnode in symbolrelnode.SelectNodes("*"))
                    {
                        relationconfig = FillRelationInfo(symbvalnode);
                        _symbolrelconfig.Add(relationconfig);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Attribute values are copied as strings without checks, and a missing attribute throws
        /// and ends parsing.
        /// </summary>
        private RelationConfig FillRelationInfo(XmlNode RelNode)
        {
            RelationConfig config = new RelationConfig();

            config.RelationName = RelNode.Attributes["Description"].Value;
            config.RelationNumber = RelNode.Attributes["Number"].Value;
            config.TargetClass = RelNode.Attributes["TargetClassNumber"].Value;
            return config;
        }
    }
}
