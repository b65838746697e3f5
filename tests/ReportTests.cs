/*
 * Sends report requests to the shared service and checks the XML replies with XPath. The fields
 * query names an element path followed by a parenthesised list of children joined by |, and most
 * tests compare a full reply with a trimmed one. A trailing encoded quote on a type or id must not
 * return the item.
 */
using System.Linq;
using System.Xml;
using Xunit;

namespace SARestWebService.Tests
{
	/// <summary>The jobs that list and show diagrams, symbols and definitions through the report engine and SARestWebService.xsl.</summary>
	[Collection("service")]
	public class ReportTests
	{
		const string Pro = "/SQL/SAENCY/ProEncy/1";
		readonly ServiceHost host;
		public ReportTests(ServiceHost host) { this.host = host; }

		XmlDocument Get(string path, string fields = null, string user = null)
		{
			// The fields value is escaped because it holds /, ( and |; parsing the reply as XML
			// throws here if the body is not XML.
			return host.Get(path + (fields == null ? "" : "?fields=" + System.Uri.EscapeDataString(fields)), user).Xml;
		}

		static string[] Texts(XmlDocument doc, string xpath)
		{
			// Returns the InnerText of each match in document order, so comparing arrays also
			// checks order.
			return doc.SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
		}

		[Fact]
		public void ListsDefinitionsOfAType()
		{
			XmlDocument doc = Get(Pro + "/Definitions/Process");
			Assert.Equal("Root", ((XmlElement)doc.SelectSingleNode("/Encyclopedia/Workspace")).GetAttribute("Name"));
			Assert.Equal(new[] { "Receive Order" }, Texts(doc, "/Encyclopedia/Definitions/Process/Name"));
			Assert.Equal("12", doc.SelectSingleNode("//Process/prp_Cost").InnerText);
			// The href is absolute and built from BaseUri, so it carries this run's port; 300 is
			// the id of the Receive Order definition.
			Assert.Equal(host.BaseUri + Pro + "/Definitions/Process/300", doc.SelectSingleNode("//Process/href").InnerText);
			Assert.Empty(Get(Pro + "/Definitions/Nothing").SelectNodes("/Encyclopedia/Definitions/*").Cast<XmlNode>());
			// Name|prp_Cost keeps only those children of each Process, in the listed order, as the
			// next line checks.
			XmlDocument filtered = Get(Pro + "/Definitions/Process", "Encyclopedia/Definitions/Process(Name|prp_Cost)");
			Assert.Equal(new[] { "Name", "prp_Cost" }, filtered.SelectNodes("//Process/*").Cast<XmlNode>().Select(n => n.Name).ToArray());
			// %22 is an encoded double quote; with it after the type, no Process definition may
			// come back. The reply is read as text because it need not be XML.
			Assert.DoesNotContain("Receive Order", host.Get(Pro + "/Definitions/Process%22").Text);
		}

		[Fact]
		public void ListsDiagramsWithImagesAndSymbols()
		{
			XmlElement diagram = (XmlElement)Get(Pro + "/Diagrams/Process-spa-Flow").SelectSingleNode("/Encyclopedia/Diagrams/Process-spa-Flow");
			Assert.Equal(host.BaseUri + Pro + "/Diagrams/Process-spa-Flow/100/Image/PNG", diagram.GetAttribute("_image_png"));
			Assert.NotEmpty(diagram.GetAttribute("_image_jpeg"));
			Assert.NotEmpty(diagram.GetAttribute("_image_wmf"));
			// Names come in document order across symbol types: the Process Receive Order, the
			// Store Orders, then the Process Ship.
			Assert.Equal(new[] { "Receive Order", "Orders", "Ship" }, diagram.SelectNodes("Symbols/*/Name").Cast<XmlNode>().Select(n => n.InnerText).ToArray());
			Assert.Equal(host.BaseUri + Pro + "/Diagrams/Process-spa-Flow/100/201", diagram.SelectSingleNode("Symbols/Store/href").InnerText);
			XmlDocument filtered = Get(Pro + "/Diagrams/Process-spa-Flow", "Encyclopedia/Diagrams/Process-spa-Flow(Name)");
			Assert.Equal(new[] { "Name" }, filtered.SelectNodes("//Process-spa-Flow/*").Cast<XmlNode>().Select(n => n.Name).ToArray());
			// Adding Diagram_Relations to the list must not lose the Name field: one Name per
			// diagram still comes back.
			XmlDocument unmatched = Get(Pro + "/Diagrams/Process-spa-Flow", "Encyclopedia/Diagrams/Process-spa-Flow(Name|Diagram_Relations)");
			Assert.Equal(new[] { "Order Handling" }, Texts(unmatched, "//Process-spa-Flow/Name"));
		}

		[Fact]
		public void ListsOnlyTheWorkspacesItems()
		{
			// Workspaces 2 and 1 of EntEncy hold different Process-spa-Flow diagrams, so each
			// listing holds only its own one.
			Assert.Equal(new[] { "Payments" }, Texts(Get("/SQL/SAENCY/EntEncy/2/Diagrams/Process-spa-Flow", null, "alice"), "//Process-spa-Flow/Name"));
			Assert.Equal(new[] { "Root Flow" }, Texts(Get("/SQL/SAENCY/EntEncy/1/Diagrams/Process-spa-Flow", null, "alice"), "//Process-spa-Flow/Name"));
		}

		[Fact]
		public void ShowsOneDefinition()
		{
			XmlDocument doc = Get(Pro + "/Definitions/Data-spa-Element/301");
			Assert.Equal("40", doc.SelectSingleNode("/Encyclopedia/Definitions/Data-spa-Element/prp_Length").InnerText);
			Assert.Equal(new[] { "One order" }, Texts(Get(Pro + "/Definitions/Data-spa-Element/301", "Encyclopedia/Definitions/Data-spa-Element(prp_Description)"), "//Data-spa-Element/*"));
			Assert.DoesNotContain("Order Record", host.Get(Pro + "/Definitions/Data-spa-Element/301%22").Text);
		}

		[Fact]
		public void ShowsOneDiagramWithSymbolsAndRelations()
		{
			XmlDocument doc = Get(Pro + "/Diagrams/Process-spa-Flow/100");
			Assert.Equal(3, doc.SelectNodes("//Process-spa-Flow/Symbols/*").Count);
			XmlElement related = (XmlElement)doc.SelectSingleNode("//Process-spa-Flow/Diagram_Relations/Described-spa-By");
			// A diagram relation is an element named by its relation type, with the related item's
			// Identity and an href to it.
			Assert.Equal("300", related.GetAttribute("Identity"));
			Assert.Equal(host.BaseUri + Pro + "/Definitions/Process/300", related.GetAttribute("href"));
			XmlDocument filtered = Get(Pro + "/Diagrams/Process-spa-Flow/100", "Encyclopedia/Diagrams/Process-spa-Flow(Name|Identity)");
			Assert.Null(filtered.SelectSingleNode("//Process-spa-Flow/prp_Description"));
			Assert.Equal("Order Handling", filtered.SelectSingleNode("//Process-spa-Flow/Name").InnerText);
			// Highlights points at symbol 201 inside the same diagram, so its href is a symbol
			// path, not a definition path.
			XmlElement highlighted = (XmlElement)doc.SelectSingleNode("//Process-spa-Flow/Diagram_Relations/Highlights");
			Assert.Equal(host.BaseUri + Pro + "/Diagrams/Process-spa-Flow/100/201", highlighted.GetAttribute("href"));
			Assert.DoesNotContain("Order Handling", host.Get(Pro + "/Diagrams/Process-spa-Flow/100%22").Text);
			// 300 is a Process definition id, not a diagram; the reply must still parse and
			// contain a Diagrams element.
			Assert.NotNull(Get(Pro + "/Diagrams/Process-spa-Flow/300").SelectSingleNode("/Encyclopedia/Diagrams"));
		}

		[Fact]
		public void ShowsASymbolWithItsDefinitionAndRelations()
		{
			XmlDocument doc = Get(Pro + "/Diagrams/Process-spa-Flow/100/200");
			XmlElement definition = (XmlElement)doc.SelectSingleNode("//Symbols/Process/Definedby/Process");
			Assert.Equal("300", definition.GetAttribute("DDID"));
			Assert.Equal(host.BaseUri + Pro + "/Definitions/Process/300", definition.GetAttribute("href"));
			Assert.Equal(host.BaseUri + Pro + "/Diagrams/Process-spa-Flow/100/200", doc.SelectSingleNode("//Symbols/Process/href").InnerText);
			// Symbol 202 explodes to Context diagram 101, so this relation's href leads to a
			// diagram of another type.
			XmlElement explodes = (XmlElement)Get(Pro + "/Diagrams/Process-spa-Flow/100/202").SelectSingleNode("//Symbol_Relations/Explodes-spa-To");
			Assert.Equal(host.BaseUri + Pro + "/Diagrams/Context/101", explodes.GetAttribute("href"));
			// The schema for symbol 201 names its element Store and types its definition as
			// Def_Data-spa-Element.
			string xsd = host.Get(Pro + "/Diagrams/Process-spa-Flow/100/201?metadata=schema").Text;
			Assert.Contains("name=\"Store\"", xsd);
			Assert.Contains("type=\"Def_Data-spa-Element\"", xsd);
		}

		[Fact]
		public void AnswersFieldQueriesOnAWorkspace()
		{
			Assert.Equal("ProEncy", Get(Pro, "Encyclopedia/(@name)").DocumentElement.GetAttribute("name"));
			XmlElement workspace = (XmlElement)Get("/SQL/SAENCY/EntEncy/2", "Encyclopedia/Workspace", "alice").SelectSingleNode("/Encyclopedia/Workspace");
			Assert.Equal("Development", workspace.GetAttribute("Name"));
			// As a C# literal this is two backslashes, Root, one backslash, Development.
			Assert.Equal("\\\\Root\\Development", workspace.GetAttribute("Path"));
			Assert.Equal(new[] { "Receive Order" }, Texts(Get(Pro, "Encyclopedia/Definitions/Process"), "//Definitions/Process/Name"));
			Assert.Equal(new[] { "Receive Order", "12" }, Texts(Get(Pro, "Encyclopedia/Definitions/Process(Name|prp_Cost)"), "//Definitions/Process/*"));
			Assert.Equal(new[] { "Receive Order", "Orders", "Ship" }, Texts(Get(Pro, "Encyclopedia/Diagrams/Process-spa-Flow/Symbols"), "//Process-spa-Flow/Symbols/*/Name"));
			// Nested groups choose fields per type, so one Name comes from Process and then one
			// from Data-spa-Element.
			XmlDocument both = Get(Pro, "Encyclopedia/Definitions/(Process/(Name)|Data-spa-Element/(Name))");
			Assert.Equal(new[] { "Receive Order", "Order Record" }, Texts(both, "/Encyclopedia/Definitions/*/*"));
			// @_image_png keeps that image attribute alone; GetAttribute gives an empty string for
			// the dropped JPEG link.
			XmlElement image = (XmlElement)Get(Pro, "Encyclopedia/Diagrams/Process-spa-Flow(Name|@_image_png)").SelectSingleNode("//Process-spa-Flow");
			Assert.EndsWith("/Process-spa-Flow/100/Image/PNG", image.GetAttribute("_image_png"));
			Assert.Equal("", image.GetAttribute("_image_jpeg"));
			XmlDocument contexts = Get(Pro, "Encyclopedia/Diagrams/Context(@_image_png|prp_Description)");
			// Only Contexts that kept prp_Description are checked, and their sole child must be
			// that element, since _image_png is an attribute and not a child.
			Assert.Equal(new[] { "prp_Description" }, contexts.SelectNodes("//Diagrams/Context[prp_Description]/*").Cast<XmlNode>().Select(n => n.Name).ToArray());
			// Whether the path stops at Symbol_Relations or goes on to its Name, the Process
			// symbols' Names still come back in order.
			foreach (string symbols in new[] { "Symbols/Process/Symbol_Relations", "Symbols/Process/Symbol_Relations/Name" })
			{
				XmlDocument symbolFields = Get(Pro, "Encyclopedia/Diagrams/Process-spa-Flow/" + symbols);
				Assert.Equal(new[] { "Receive Order", "Ship" }, Texts(symbolFields, "//Process-spa-Flow/Symbols/Process/Name"));
			}
		}
	}
}
