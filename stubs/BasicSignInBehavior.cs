// Stand-in for Windows sign-in (NTLM), which Mono's WCF does not have. It names the caller from the
// user name of an HTTP Basic Authorization header (an empty name where there is none), and carries
// the status code, description and headers set on WebOperationContext.Current.OutgoingResponse into
// the HTTP reply, which Mono drops for operations that return Message.
using System;
using System.Collections.Generic;
using System.IdentityModel.Policy;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Security;
using System.ServiceModel.Web;
using System.Text;

namespace SARestWebService
{
	public class BasicSignInBehavior : IEndpointBehavior, IDispatchMessageInspector
	{
		public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }
		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }
		public void Validate(ServiceEndpoint endpoint) { }

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
			endpointDispatcher.DispatchRuntime.MessageInspectors.Add(this);
		}

		public object AfterReceiveRequest(ref Message request, IClientChannel channel, InstanceContext instanceContext)
		{
			string sUser = "";
			object prop;
			if (request.Properties.TryGetValue(HttpRequestMessageProperty.Name, out prop))
			{
				string sAuth = ((HttpRequestMessageProperty)prop).Headers["Authorization"];
				if (sAuth != null && sAuth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
				{
					string sPair = Encoding.UTF8.GetString(Convert.FromBase64String(sAuth.Substring(6).Trim()));
					int iColon = sPair.IndexOf(':');
					sUser = iColon < 0 ? sPair : sPair.Substring(0, iColon);
				}
			}
			GenericIdentity identity = new GenericIdentity(sUser);
			ServiceSecurityContext context = new ServiceSecurityContext(new List<IAuthorizationPolicy>().AsReadOnly());
			// Mono keeps the primary identity in a private field and never reads the policies.
			FieldInfo field = typeof(ServiceSecurityContext).GetField("primary_identity", BindingFlags.Instance | BindingFlags.NonPublic);
			if (field != null)
			{
				field.SetValue(context, identity);
			}
			request.Properties.Security = new SecurityMessageProperty { ServiceSecurityContext = context };
			return null;
		}

		public void BeforeSendReply(ref Message reply, object correlationState)
		{
			WebOperationContext wc = WebOperationContext.Current;
			if (wc == null || reply == null)
			{
				return;
			}
			HttpResponseMessageProperty httpReply;
			object prop;
			if (reply.Properties.TryGetValue(HttpResponseMessageProperty.Name, out prop))
			{
				httpReply = (HttpResponseMessageProperty)prop;
			}
			else
			{
				httpReply = new HttpResponseMessageProperty();
				reply.Properties[HttpResponseMessageProperty.Name] = httpReply;
			}
			// For Stream results Mono has already moved the status into the reply and cleared it here.
			if (wc.OutgoingResponse.StatusCode != 0)
			{
				httpReply.StatusCode = wc.OutgoingResponse.StatusCode;
			}
			if (wc.OutgoingResponse.StatusDescription != null)
			{
				httpReply.StatusDescription = wc.OutgoingResponse.StatusDescription;
			}
			foreach (string sName in wc.OutgoingResponse.Headers.AllKeys)
			{
				httpReply.Headers[sName] = wc.OutgoingResponse.Headers[sName];
			}
		}
	}
}
