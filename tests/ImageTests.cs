/*
 * Requests diagram images from the shared service and judges each reply by its leading bytes or
 * its XML root element, not by content type. The Payments diagram and the missing item 999 are
 * requested with a user. The checks for .tmp files show that producing a WMF, or failing to find
 * one, leaves nothing behind in the service folder, which ServiceHost also sets as TMPDIR.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace SARestWebService.Tests
{
	/// <summary>Diagram images: the report engine's SVG, Batik's PNG and JPEG through java.exe, and stored WMF files.</summary>
	[Collection("service")]
	public class ImageTests
	{
		const string Diagram = "/SQL/SAENCY/ProEncy/1/Diagrams/Process-spa-Flow/100/Image/";
		const string Payments = "/SQL/SAENCY/EntEncy/2/Diagrams/Process-spa-Flow/500/Image/";
		readonly ServiceHost host;
		public ImageTests(ServiceHost host) { this.host = host; }

		[Fact]
		public void SvgIsTheDiagramInTheSvgNamespace()
		{
			var svg = host.Get(Diagram + "SVG").Xml.DocumentElement;
			Assert.Equal("http://www.w3.org/2000/svg", svg.NamespaceURI);
			Assert.Contains("Receive Order", svg.InnerText);
			Assert.Contains("name=\"Process-spa-Flow\"", host.Get(Diagram + "SVG?metadata=schema").Text);
		}

		[Fact]
		public void PngAndJpegAreRasterisedFromTheSvg()
		{
			Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, host.Get(Diagram + "PNG").Bytes.Take(4).ToArray());
			Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF }, host.Get(Diagram + "JPEG").Bytes.Take(3).ToArray());
		}

		[Fact]
		public void WmfIsTheStoredFile()
		{
			Reply reply = host.Get(Payments + "WMF", "alice");
			Assert.Equal(200, reply.Status);
			Assert.Equal(new byte[] { 0xD7, 0xCD, 0xC6, 0x9A }, reply.Bytes.Take(4).ToArray());
			Assert.Empty(Directory.GetFiles(host.Folder, "*.tmp"));
		}

		[Fact]
		public void UnknownDiagramImageIsNotFound()
		{
			// Item 999 is absent from the samples, so every listed type must answer 404 with an
			// empty body.
			foreach (string type in new[] { "PNG", "JPEG", "WMF" })
			{
				Reply reply = host.Get("/SQL/SAENCY/EntEncy/2/Diagrams/Process-spa-Flow/999/Image/" + type, "alice");
				Assert.Equal(404, reply.Status);
				Assert.Empty(reply.Bytes);
			}
			Assert.Empty(Directory.GetFiles(host.Folder, "*.tmp"));
		}
	}
}
