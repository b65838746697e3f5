using System;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.ComponentModel;
using System.ServiceProcess;
using System.Xml.Serialization;

namespace SARestWebService
{
	public class Service1 : ServiceBase
	{
		private System.ComponentModel.IContainer components;
		// The host lives as long as the service runs, so that OnStop can close it.
		private WebServiceHost wsHost = null;

		public Service1() {
			InitializeComponent();
		}


		protected override void OnStart(string[] args)
		{
			try
			{
				WebHttpBinding wsBinding = null;
				string strPort = "";

				string strSAUri = "";
				string strExePath = "";
				string strAddMachineName = "true";

				wsBinding = new WebHttpBinding();

				strPort = System.Configuration.ConfigurationSettings.AppSettings["Port"];
				if(strPort != null && strPort.Length > 0) {
					strSAUri = "http://localhost:" + strPort + "/SARest";
				}
				else {
					strSAUri = "http://localhost:8889/SARest";
				}

				strAddMachineName = System.Configuration.ConfigurationSettings.AppSettings[SARestWebServiceEntryPoint.STR_APPSETTINGS_ADD_MACHINE_NAME];
				// Only the exact lowercase text "false" turns the flag off. "False", "0" or an
				// absent key keep the default of true.
				if(strAddMachineName != null && strAddMachineName.Length > 0) {
					if(strAddMachineName == "false") {
						SARestWebServiceEntryPoint.m_bAddMachineName = false;
					}
				}

				// Request Client Credentials for Authentication
				wsBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Ntlm;
				// Use Transport Credential Only security mode
				wsBinding.Security.Mode = WebHttpSecurityMode.TransportCredentialOnly;

                // temp folder
                SARestWebServiceEntryPoint.mstrTempFolder = System.IO.Path.GetTempPath();

				// We need to read stylesheet Folder configuration
				string strExeFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
				// The trailing backslash lets callers append a file name directly.
				SARestWebServiceEntryPoint.m_strStylesheetFolder = strExeFolder + "\\";
				SARestWebServiceEntryPoint.m_strRelationFile = strExeFolder + "\\SARelationFile.xml";

				SARestWebServiceEntryPoint.mstrSAHtmlFolder = strExeFolder + "\\sahtml\\template\\";
				SARestWebServiceEntryPoint.mstrSAJavaExePath = System.IO.Path.Combine(strExeFolder, "..\\Java\\jre\\bin\\java.exe");
				// GetFullPath folds the "..", so an exe folder of C:\X\Bin resolves to
				// C:\X\Java\jre\bin\java.exe.
				SARestWebServiceEntryPoint.mstrSAJavaExePath = System.IO.Path.GetFullPath(SARestWebServiceEntryPoint.mstrSAJavaExePath);

				// Relations are loaded before the host opens, so requests never see the lists
				// being filled. A parse failure is silent and leaves them empty.
				SARestWebServiceEntryPoint.RelationFileParser = new RelFileParser(SARestWebServiceEntryPoint.m_strRelationFile);

				if (SARestWebServiceEntryPoint.RelationFileParser != null)
				{
					SARestWebServiceEntryPoint.RelationFileParser.ParseFile();
				}



				// Here we just build the service
				wsHost = new WebServiceHost(typeof(SARestWebServiceWebImplementor), new Uri[] { });
				// The full address is passed here because the host was created with no base
				// addresses.
				wsHost.AddServiceEndpoint(typeof(SARestWebServiceWebImplementor), wsBinding, strSAUri);
				wsHost.Description.Endpoints[0].Behaviors.Add(new BasicSignInBehavior());
				wsHost.Open();

				// This allows to execute this process as console app during development
				System.Console.WriteLine("SA Rest Service V2 Listening");
				System.Console.WriteLine("Press enter to stop service");
				// This blocks until a line is read from standard input.
				System.Console.ReadLine();

			}
			catch(Exception ex)
			{
				// The error goes to the console, and is thrown on so that the service does not
				// report started; the service control manager logs it.
				System.Console.WriteLine("Falied to start SA Rest Service. The reason is mentioned below");
                System.Console.WriteLine(ex.Message);
				if (wsHost != null)
				{
					wsHost.Abort();
					wsHost = null;
				}
				throw;
			}


		}

		protected override void OnStop()
		{
			if (wsHost != null)
			{
				wsHost.Close();
				wsHost = null;
			}
		}

        protected override void Dispose(bool disposing)
        {
			if(disposing && components != null) {
				components.Dispose();
			}
			base.Dispose(disposing);
		}


        private void InitializeComponent() {
			components = new System.ComponentModel.Container();
			// 
			// Service1
			// 
			this.ServiceName = "SARestService";

		}
	}
}
