/*
 * Base for extensions that take a parameter string, a service provider and an organization
 * service, and return a string. It adds helpers that split "key=value&key=value" input, build a
 * red HTML error fragment with its text escaped, and serialize the running subclass to JSON
 * through its data contract.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.WebServiceClient;

namespace TelriNia.Xrm.Common
{
	[DataContract()]
	public abstract class POExtension
	{
		public abstract string Execute(string strParams, IServiceProvider pvdr, IOrganizationService svc);

		/// <summary>
		/// Splits "a=1&amp;b=2" into {a:1, b:2}. A pair without '=' gets an empty value, and a
		/// repeated key throws in ToDictionary.
		/// </summary>
		protected static Dictionary<string,string> ParseInput( string strParams )
		{
			return strParams.Split( '&' )
				.Select( x => x.Split( '=' ) )
				.ToDictionary( x => x[ 0 ], x => x.Length > 1 ? x[ 1 ] : string.Empty );
		}

		/// <summary>
		/// '&amp;' is replaced first so that the '&amp;' inside "&amp;lt;" and "&amp;gt;" is not
		/// escaped a second time; for example, "a&lt;b" becomes "a&amp;lt;b".
		/// </summary>
		public static string ReportError( string strMessage )
		{
			// Special characters need to be treated
			strMessage = strMessage.Replace( "&", "&amp;" ).Replace( "<", "&lt;" ).Replace( ">", "&gt;" );

			return "<br/><font color=\"#FF0000\">Error: " + strMessage + "</font>";
		}

		protected string ToJSONString()
		{
			MemoryStream stream = new MemoryStream();
			// GetType() returns the subclass, so the subclass's own DataMember properties are
			// written.
			DataContractJsonSerializer serializer = new DataContractJsonSerializer( GetType() );
			serializer.WriteObject( stream, this );
			// The stream must be rewound here; otherwise the reader starts at the end and returns
			// an empty string.
			stream.Position = 0;
			StreamReader sr = new StreamReader( stream );
			return sr.ReadToEnd();
		}
	}
}
