/*
 * Runs as a CRM workflow step that pulls a user's Twitter timeline since LastId and feeds it into
 * CRM. Execute first loads two integration configuration records: one holds a transformation that
 * takes the account id from the primary entity, and the other holds the consumer key and secret.
 * It then opens an OAuth session through meldaza and parses the timeline XML. The newest-status id
 * is read, the XML is transformed into a CRM schema document, and each record's lookup elements
 * are resolved. ReturnStatus ends as the first status id on success and as LastId on any handled
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;
using Microsoft.Crm.Workflow;
using ELRONEX.Integration;

namespace ELRONEX.SocialNetworking
{
	/// <summary>
	/// Registers the step in the CRM workflow designer under the "ELRONEX Social Networking" group.
	/// </summary>
	[CrmWorkflowActivity("Get Updates", "ELRONEX Social Networking")]
	public class GetUpdates : Activity
	{
		#region === Dependency & Depenency Properties ===
		/// <summary>
		/// Each field backs the property of the same name through GetValue and SetValue, so the
		/// workflow runtime can bind step inputs and outputs to it.
		/// </summary>
		public static DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(GetUpdates));
		public static DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(GetUpdates));
		public static DependencyProperty LastIdProperty = DependencyProperty.Register("LastId", typeof(string), typeof(GetUpdates));
		public static DependencyProperty ReturnStatusProperty = DependencyProperty.Register("ReturnStatus", typeof(string), typeof(GetUpdates));
		public static DependencyProperty DebugProperty = DependencyProperty.Register("Debug", typeof(string), typeof(GetUpdates));
        public static DependencyProperty TokenProperty = DependencyProperty.Register("Token", typeof(string), typeof(GetUpdates));
        public static DependencyProperty TokenSecretProperty = DependencyProperty.Register("TokenSecret", typeof(string), typeof(GetUpdates));
        public static DependencyProperty PinProperty = DependencyProperty.Register("Pin", typeof(string), typeof(GetUpdates));
        public static DependencyProperty OAuthTokenProperty = DependencyProperty.Register("OAuthToken", typeof(string), typeof(GetUpdates));		

		[CrmInput("UserName")]
		public string UserName
		{
			get { return (string)GetValue(UserNameProperty); }
			set { SetValue(UserNameProperty, value); }
		}

		[CrmInput("Password")]
		public string Password
		{
			get { return (string)GetValue(PasswordProperty); }
			set { SetValue(PasswordProperty, value); }
		}

		/// <summary>
		/// Sent as since_id on the timeline request, and copied to ReturnStatus whenever no new id
		/// can be read.
		/// </summary>
		[CrmInput("Last Id")]
		public string LastId
		{
			get { return (string)GetValue(LastIdProperty); }
			set { SetValue(LastIdProperty, value); }
		}

		[CrmInput("Debug")]
		public string Debug
		{
			get { return (string)GetValue(DebugProperty); }
			set { SetValue(DebugProperty, value); }
		}

        [CrmInput("Token")]
        public string Token
        {
            get { return (string)GetValue(TokenProperty); }
            set { SetValue(TokenProperty, value); }
        }

        [CrmInput("TokenSecret")]
        public string TokenSecret
        {
            get { return (string)GetValue(TokenSecretProperty); }
            set { SetValue(TokenSecretProperty, value); }
        }

        [CrmInput("Pin")]
        public string Pin
        {
            get { return (string)GetValue(PinProperty); }
            set { SetValue(PinProperty, value); }
        }

        [CrmInput("OAuthToken")]
        public string OAuthToken
        {
            get { return (string)GetValue(OAuthTokenProperty); }
            set { SetValue(OAuthTokenProperty, value); }
        }

		/// <summary>
		/// Holds either the id of the first returned status or LastId unchanged.
		/// </summary>
		[CrmOutput("ReturnStatus")]
		public string ReturnStatus
		{
			get { return (string)GetValue(ReturnStatusProperty); }
			set { SetValue(ReturnStatusProperty, value); }
		}
		#endregion

        /// <summary>
        /// Returns base.Execute on both the early configuration-failure exit and the normal end.
        /// </summary>
        protected override System.Workflow.ComponentModel.ActivityExecutionStatus Execute(System.Workflow.ComponentModel.ActivityExecutionContext executionContext)
		{
			#region === Initialisation ===
			// Obtain the CRM context service
			IContextService context = (IContextService)executionContext.GetService(typeof(IContextService));
			IWorkflowContext crmWorkflowContext = context.Context;
			// This service is passed to every CrmSearch and CrmGuidLookup call below.
			ICrmService crmService = crmWorkflowContext.CreateCrmService();

			//Initiate Variables
			string entityId = crmWorkflowContext.PrimaryEntityId.ToString();
			string sVersion = DateTime.UtcNow.ToString("yyyyMMddhhmmss");

			string transformation = string.Empty;
			string appid = string.Empty;
			string appsecret = string.Empty;

			// Get the Twittle userid from the workflow context
			DynamicEntity context_entity = crmWorkflowContext.PrimaryEntityImage;
			// The primary entity image must carry meldazauseraccountid as a Lookup; its Guid
			// string is substituted into the transformation later.
			string twittle_userid = ((Lookup)context_entity.Properties["meldazauseraccountid"]).Value.ToString();
			context_entity = null;

			// Both configuration searches read only these two columns.
			ColumnSet cs = new ColumnSet("elronex_integrationconfigurationid", "elronex_configstring");
			#endregion
			#region === Grab Metadata ==
			try
			{
				// Get Transformation from metadata object
				DynamicEntity metadata;
				DynamicEntity oauth;

				// Both records are found by their elronex_name; a failure in either search or in
				// the XML parse drops to the catch below.
				metadata = inbound.CrmSearch("elronex_integrationconfiguration", "elronex_name", "Twitter.GetUpdates", cs, crmService);
				transformation = metadata["elronex_configstring"].ToString();

				oauth = inbound.CrmSearch("elronex_integrationconfiguration", "elronex_name", "Twitter.ApplicationParameters", cs, crmService);
				XmlDocument meldaza_values = new XmlDocument();
				// The application parameters record stores XML, from which ConsumerKey and
				// ConsumerSecret are read.
				meldaza_values.LoadXml(oauth.Properties["elronex_configstring"].ToString());
				appid = SettingsConfiguration.GetConfigDataString(meldaza_values, "ConsumerKey");
				appsecret = SettingsConfiguration.GetConfigDataString(meldaza_values, "ConsumerSecret");
			}
			catch (Exception ex)
			{
				// Leaving ReturnStatus at LastId means the next run asks for the same range again.
				ReturnStatus = LastId; // reset to last used lastupdate
				return base.Execute(executionContext);
			}

			// The stored transformation uses {0} as the placeholder for the account id, so any
			// other literal braces in it must be doubled or string.Format throws.
			transformation = string.Format(transformation, twittle_userid);

			// Set Debug Mode
			bool debugmode;
			// Only the exact lowercase text "true" turns on debug; "True" or "1" leave it off.
			if (this.Debug == "true") { debugmode = true; } else { debugmode = false; }

			// Initialise return values
			XDocument crmSchema = new XDocument();
			string output_status = string.Empty;

			// Initialise social networking object
			List<string> authenticationcode = new List<string>();
			meldaza mySocialNetwork = new meldaza();
			#endregion

			//Create Social Networking Connection
			if (mySocialNetwork.SetCredentials(appid, appsecret, Pin, Token, TokenSecret, OAuthToken))
			{
				// Get updates from Social Network
				string social_result = mySocialNetwork.GetUpdates(LastId);
				// A response that is not well-formed XML throws here, outside the try below, so it
				// is not turned into a LastId fallback.
				crmSchema = XDocument.Parse(social_result);

				string crm_entity = string.Empty;
				string source_name = string.Empty;
				string source_object = string.Empty;
				string current_id = string.Empty;
				string victim_user = string.Empty;

				Guid linked_id = Guid.Empty;

				#region === Catch if Social Network Provider returns an Error Response ===
				try
				{
					// The id of the first status element becomes the new status. If there are no
					// status elements, First throws InvalidOperationException; if there is no id,
					// a NullReferenceException is thrown. Either case reverts to LastId.
					output_status = crmSchema.Root.Elements("status").First().Element("id").Value;

					#region === Transform and Insert ===
					/// Transform the metadata into CRM Schema Document (MSN, Myspace, ELRONEX convert to crmschema.xml)
					crmSchema = XDocument.Parse(elronex_transformation.Transform(social_result, transformation, debugmode));

					//Extract the source & source object
					source_name = crmSchema.Root.Attribute("source").Value;
					// A transformed document missing any of these root attributes throws
					// NullReferenceException, which also reverts output_status to LastId even
					// though an id was already read.
					crm_entity = crmSchema.Root.Attribute("crm_entity").Value;
					source_object = crmSchema.Root.Attribute("source_object").Value;

					#region === Handle Lookups & Replace Dynamic Lookups(i.e. Victim phone number lookup )
					linked_id = Guid.Empty;

					// Only direct children named lookup are resolved; lookups nested deeper inside
					// a record are not visited.
					var records = from p in crmSchema.Root.Elements("record") select p;
					foreach (XElement customer in records)
					{
						foreach (XElement child in customer.Elements())
						{
							// if the element has serialised lookup tags, execute lookups and replace tags with lookup value 
							if (child.Name == "lookup")
							{
								// Each lookup element is handed to CrmGuidLookup with its
								// entity_name, search and search_key attributes; linked_id keeps
								// only the result of the last one.
								linked_id = inbound.CrmGuidLookup(child.Attribute("entity_name").Value, child.Attribute("search").Value, child.Attribute("search_key").Value, child, crmService);
							}
						}
					}
					#endregion

					#region === Cleanup variables ===
					crmSchema = null;
					records = null;
					#endregion
					#endregion

					ReturnStatus = output_status;
				}
				catch (NullReferenceException ex1)
				{
					// Last Update was note the Last Status from Twitter so put back the last ID
					output_status = LastId;
				}
				catch (InvalidOperationException ex2)
				{
					// Twitter has not returned any updates so put back the last ID
					output_status = LastId;
				}
				#endregion
			}
			else
			{
				// SetCredentials returned false, meaning no consumer key or no access token was
				// available.
				output_status = LastId; // No New Events
			}

			#region === Final Cleanupr ===
			transformation = null;
			crmSchema = null;
			// Every path that reaches here has set output_status, so this final write decides the
			// step's output.
			ReturnStatus = output_status;
			#endregion

			#region === Exit Function ===
			return base.Execute(executionContext);
			#endregion
		}
	}
}
