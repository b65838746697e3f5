/*
 * Runs one copy of the service in a fresh temp folder and gives tests two ways in: Get sends HTTP
 * requests to BaseUri, and Run executes other commands with the same folder and environment.
 * Because xUnit creates a single host for the "service" collection, every test class in it shares
 * this process and its data.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using Xunit;

namespace SARestWebService.Tests
{
	/// <summary>
	/// Starts the built service as the README does (mono-service, MONO_IOMAP=all, stubs/ on PATH), on a
	/// free port written into its config, with its own data folder holding the sample encyclopedias.
	/// </summary>
	public sealed class ServiceHost : IDisposable
	{
		/// <summary>
		/// A new GUID per host keeps runs apart; the folder is also the working directory and
		/// TMPDIR of every process started here.
		/// </summary>
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "sarest-" + Guid.NewGuid().ToString("N"));
		public readonly string BaseUri;
		public static readonly string Repo = FindRepo();
		readonly Process service;
		readonly StringBuilder output = new StringBuilder();

		public ServiceHost()
		{
			string bin = AppDomain.CurrentDomain.BaseDirectory;
			Directory.CreateDirectory(Folder);
			foreach (string sFile in Directory.GetFiles(bin, "*", SearchOption.AllDirectories))
			{
				// Strips the bin prefix to get a relative path; TrimStart drops a leading slash so
				// Path.Combine does not treat it as rooted and discard Folder.
				string sTarget = Path.Combine(Folder, sFile.Substring(bin.Length).TrimStart('/'));
				Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
				File.Copy(sFile, sTarget, true);
			}
			int port = FreePort();
			BaseUri = "http://localhost:" + port + "/SARest";
			// Replaces the config copied from bin, so the service reads this run's port and empty
			// DBUser and DBPassword strings.
			File.WriteAllText(Path.Combine(Folder, "SARestWebService.exe.config"),
				"<?xml version=\"1.0\"?><configuration><appSettings><add key=\"Port\" value=\"" + port + "\"/></appSettings>" +
				"<connectionStrings><add name=\"DBUser\" connectionString=\"\"/><add name=\"DBPassword\" connectionString=\"\"/></connectionStrings></configuration>");
			Run("sh", Path.Combine(Repo, "stubs", "load-samples.sh") + " " + Path.Combine(Folder, "sqlserver"));

			ProcessStartInfo start = Start("mono-service", "--debug -l:" + Path.Combine(Folder, "service.lock") + " SARestWebService.exe");
			start.RedirectStandardInput = true;
			service = Process.Start(start);
			// Both streams feed one buffer under a lock, because these callbacks run on other
			// threads while tests read Output.
			service.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			service.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
			service.BeginOutputReadLine();
			service.BeginErrorReadLine();
			// Polls every 100 ms for up to 300 tries, about 30 seconds, and stops early on the
			// banner or on exit; nothing is thrown on timeout, so a failed start surfaces in the
			// tests.
			for (int i = 0; i < 300 && !Output.Contains("Listening") && !service.HasExited; i++)
			{
				System.Threading.Thread.Sleep(100);
			}
		}

		public string Output { get { lock (output) return output.ToString(); } }

		ProcessStartInfo Start(string file, string args)
		{
			ProcessStartInfo start = new ProcessStartInfo(file, args)
			{
				WorkingDirectory = Folder,
				UseShellExecute = false,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
			};
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			start.EnvironmentVariables["TMPDIR"] = Folder;
			start.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
			return start;
		}

		/// <summary>Runs a command in the service folder and answers its exit code and output.</summary>
		public Tuple<int, string> Run(string file, string args)
		{
			using (Process p = Process.Start(Start(file, args)))
			{
				string text = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
				p.WaitForExit();
				return Tuple.Create(p.ExitCode, text);
			}
		}

		/// <summary>Sends a GET as the given user (HTTP Basic; none when null).</summary>
		public Reply Get(string path, string user = null)
		{
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(BaseUri + path);
			request.Timeout = 120000;
			if (user != null)
			{
				request.Headers["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":secret"));
			}
			HttpWebResponse response;
			try
			{
				response = (HttpWebResponse)request.GetResponse();
			}
			catch (WebException ex) when (ex.Response != null)
			{
				response = (HttpWebResponse)ex.Response;
			}
			using (response)
			using (MemoryStream body = new MemoryStream())
			{
				response.GetResponseStream().CopyTo(body);
				return new Reply { Status = (int)response.StatusCode, Headers = response.Headers, Bytes = body.ToArray() };
			}
		}

		public void Dispose()
		{
			if (!service.HasExited)
			{
				service.Kill();
			}
			// An IOException from the delete is ignored so that disposal itself does not fail.
			try { Directory.Delete(Folder, true); } catch (IOException) { }
		}

		static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		static string FindRepo()
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			// Walks up until a directory holds stubs/load-samples.sh; TrimEnd makes
			// GetDirectoryName drop the last directory rather than just the trailing slash.
			while (!File.Exists(Path.Combine(dir, "stubs", "load-samples.sh")))
			{
				dir = Path.GetDirectoryName(dir.TrimEnd('/'));
			}
			return dir;
		}
	}

	public class Reply
	{
		public int Status;
		public WebHeaderCollection Headers;
		public byte[] Bytes;
		/// <summary>
		/// Decoded again on each access; Xml parses that text anew and throws if the body is not
		/// XML.
		/// </summary>
		public string Text { get { return Encoding.UTF8.GetString(Bytes); } }

		public XmlDocument Xml
		{
			get
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(Text);
				return doc;
			}
		}
	}

	/// <summary>
	/// Ties the "service" collection to one ServiceHost, which xUnit creates before the first test
	/// in it and disposes after the last; its tests do not run in parallel with each other.
	/// </summary>
	[CollectionDefinition("service")]
	public class ServiceCollection : ICollectionFixture<ServiceHost>
	{
	}
}
