/*
 * Checks the service's /SQL paths level by level, from the instance list through encyclopedias,
 * workspaces, classes and types down to one type's schema. Every test reads through the one host
 * that xUnit hands in for the "service" collection: it calls Get with a path and, for the EntEncy
 * cases, a user name, then inspects the reply's Xml, Text or Status. Most tests also ask for the
 * same path with ?metadata=schema and look for names in the returned schema text. Attributes turns
 * the elements an XPath matches into an ordered array of one attribute's values, so whole lists
 * can be compared in order.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace SARestWebService.Tests
{
	/// <summary>The jobs that read the encyclopedias by SQL, through the SQL Server and SQL-DMO stand-ins.</summary>
	[Collection("service")]
	public class EncyclopediaSqlTests
	{
		readonly ServiceHost host;
		public EncyclopediaSqlTests(ServiceHost host) { this.host = host; }

		/// <summary>
		/// Each matched node is cast to XmlElement, so an XPath that selects attributes or text
		/// would throw. An element without the attribute gives an empty string.
		/// </summary>
		static string[] Attributes(XmlDocument doc, string xpath, string name)
		{
			return doc.SelectNodes(xpath).Cast<XmlElement>().Select(e => e.GetAttribute(name)).ToArray();
		}

		[Fact]
		public void ListsInstancesWithHrefs()
		{
			XmlDocument doc = host.Get("/SQL").Xml;
			Assert.Contains("SAENCY", Attributes(doc, "/SQL/server", "name"));
			Assert.Contains(host.BaseUri + "/SQL/SAENCY", Attributes(doc, "/SQL/server", "href"));
			Assert.Equal("schema", host.Get("/SQL?metadata=schema").Xml.DocumentElement.LocalName);
		}

		[Fact]
		public void ListsOnlyTheListedEncyclopediasOfAnInstance()
		{
			XmlDocument doc = host.Get("/SQL/SAENCY").Xml;
			Assert.Equal(new[] { "EntEncy", "ProEncy" }, Attributes(doc, "/SAENCY/encys/ency", "name"));
			Assert.Contains("name=\"ency\"", host.Get("/SQL/SAENCY?metadata=schema").Text);
		}

		[Fact]
		public void ListsWorkspacesOfAnEncyclopedia()
		{
			Assert.Equal(new[] { "Root" }, Attributes(host.Get("/SQL/SAENCY/ProEncy").Xml, "//Workspace", "Name"));
			XmlDocument tree = host.Get("/SQL/SAENCY/EntEncy", "alice").Xml;
			// As actual characters, the expected paths are \\Root and \\Root\Development: a
			// doubled backslash at the start, then one backslash before each nested name. The
			// second workspace's href must end in its ID, 2.
			Assert.Equal(new[] { "\\\\Root", "\\\\Root\\Development" }, Attributes(tree, "//Workspace", "Path"));
			Assert.Equal(host.BaseUri + "/SQL/SAENCY/EntEncy/2", Attributes(tree, "//Workspace", "href")[1]);
			Assert.Contains("Workspace_List", host.Get("/SQL/SAENCY/ProEncy?metadata=schema").Text);
			Assert.Contains("No Data Matches specified condition", host.Get("/SQL/SAENCY/ProEncy?fields=x").Text);
		}

		[Fact]
		public void MissingEncyclopediaAnswersNotFound()
		{
			Reply reply = host.Get("/SQL/SAENCY/Nothing");
			Assert.Equal(404, reply.Status);
			Assert.Contains("Not a valid", reply.Text);
			Assert.Equal(404, host.Get("/SQL/NOINSTANCE/ProEncy/1").Status);
		}

		[Fact]
		public void WholeEncyclopediaSchemaOnlyWithTheMetadataQuery()
		{
			string xsd = host.Get("/SQL/SAENCY/ProEncy/all?metadata=schema").Text;
			foreach (string type in new[] { "Def_Process", "Def_Data-spa-Element", "Dia_Process-spa-Flow", "Sym_Store", "Dia_Described-spa-By", "Sym_Explodes-spa-To" })
			{
				Assert.Contains("name=\"" + type + "\"", xsd);
			}
			// Without ?metadata=schema the all segment is refused with an Invalid URI text; only
			// the schema form is served.
			Assert.Contains("Invalid URI", host.Get("/SQL/SAENCY/ProEncy/all").Text);
		}

		[Fact]
		public void ListsTheClassesOfAWorkspace()
		{
			XmlDocument doc = host.Get("/SQL/SAENCY/ProEncy/1").Xml;
			Assert.Equal(new[] { "Diagrams", "Definitions" }, Attributes(doc, "/Encyclopedia/class", "name"));
			Assert.Contains("name=\"class\"", host.Get("/SQL/SAENCY/ProEncy/1?metadata=schema").Text);
		}

		[Fact]
		public void ListsTypeNamesFromMetadata()
		{
			Assert.Equal(new[] { "Process", "Data-spa-Element" }, Attributes(host.Get("/SQL/SAENCY/ProEncy/1/Definitions").Xml, "//type", "name"));
			Assert.Equal(new[] { "Process-spa-Flow", "Context" }, Attributes(host.Get("/SQL/SAENCY/ProEncy/1/Diagrams").Xml, "//type", "name"));
			Assert.Contains("name=\"Definitions\"", host.Get("/SQL/SAENCY/ProEncy/1/Definitions?metadata=schema").Text);
			Assert.Contains("name=\"Diagrams\"", host.Get("/SQL/SAENCY/ProEncy/1/Diagrams?metadata=schema").Text);
		}

		[Fact]
		public void EnterpriseTypeListsFollowRoleAccess()
		{
			Assert.Equal(new[] { "Process" }, Attributes(host.Get("/SQL/SAENCY/EntEncy/1/Definitions", "alice").Xml, "//type", "name"));
			Assert.Equal(new[] { "Process-spa-Flow" }, Attributes(host.Get("/SQL/SAENCY/EntEncy/1/Diagrams", "alice").Xml, "//type", "name"));
			// bob gets 401 on both class lists while alice sees one type of each, so these checks
			// rest on the role access the host gives these two users in EntEncy.
			Assert.Equal(401, host.Get("/SQL/SAENCY/EntEncy/1/Definitions", "bob").Status);
			Assert.Equal(401, host.Get("/SQL/SAENCY/EntEncy/1/Diagrams", "bob").Status);
		}

		[Fact]
		public void TypeSchemaIsBuiltFromItsMetaItem()
		{
			string definition = host.Get("/SQL/SAENCY/ProEncy/1/Definitions/Process?metadata=schema").Text;
			// These checks match the schema text literally, including the order of the type and
			// name attributes, so a writer that emits the same schema with attributes in another
			// order fails them.
			Assert.Contains("type=\"xs:integer\" name=\"prp_Cost\"", definition);
			Assert.Contains("type=\"xs:time\" name=\"prp_Start-spa-Time\"", definition);
			Assert.Contains("type=\"Def_Data-spa-Element\" name=\"Data-spa-Element\"", definition);
			Assert.DoesNotContain("prp_Total", definition);
			// The last element sequence must close before the name attribute is declared, since
			// XML Schema puts attribute declarations after the content model. The whole schema
			// text is the failure message.
			Assert.True(definition.LastIndexOf("</xs:sequence>") < definition.IndexOf("<xs:attribute name=\"name\""), definition);
			string diagram = host.Get("/SQL/SAENCY/ProEncy/1/Diagrams/Process-spa-Flow?metadata=schema").Text;
			Assert.Contains("type=\"Sym_Store\" maxOccurs=\"unbounded\" name=\"Store\"", diagram);
			Assert.Contains("name=\"_image_jpeg\"", diagram);
			Assert.Contains("name=\"Diagram_Relations\"", diagram);
		}
	}
}
