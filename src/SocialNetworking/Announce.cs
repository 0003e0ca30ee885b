/*
 * Workflow step that posts the Announcement text through a meldaza client and records the reply in
 * CRM. Execute loads two configuration records by name and fills the update mapping's {0} with the
 * calling record's id. It then passes the client's response through
 * elronex_transformation.Transform into inbound.CrmTransaction. ReturnStatus reports "Success" or
 * "Fail". A configuration error or refused credentials end the step with "Fail". Parse or mapping
 * exceptions leave Execute without setting it.
 */
#region using
using System;
using System.ComponentModel.Design;
using System.Linq;
using System.Workflow.ComponentModel;
using System.Xml.Linq;

using Microsoft.Crm.Workflow;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;
using ELRONEX.Integration;
using System.Web;
using System.Xml;
#endregion using

namespace ELRONEX.SocialNetworking
{
    [CrmWorkflowActivity("Announce", "ELRONEX Social Networking")]
    public class Announce : Activity
    {
        /// <summary>
        /// Each input is backed by a DependencyProperty registered against Announce. The CLR
        /// property only reads or writes that store, and the CrmInput name is the parameter name
        /// the workflow sees.
        /// </summary>
        public static DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(Announce));

        [CrmInputAttribute("UserName")]
        public string UserName
        {
            get
            {
                return (string)GetValue(UserNameProperty);
            }
            set
            {
                SetValue(UserNameProperty, value);
            }
        }

        public static DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(Announce));

        [CrmInputAttribute("Password")]
        public string Password
        {
            get
            {
                return (string)GetValue(PasswordProperty);
            }
            set
            {
                SetValue(PasswordProperty, value);
            }
        }

        public static DependencyProperty AnnouncementProperty = DependencyProperty.Register("Announcement", typeof(string), typeof(Announce));

        [CrmInputAttribute("Announcement")]
        public string Announcement
        {
            get
            {
                return (string)GetValue(AnnouncementProperty);
            }
            set
            {
                SetValue(AnnouncementProperty, value);
            }
        }

        /// <summary>
        /// Kept as a string. Only the exact lowercase value "true" turns on debug mode for
        /// Transform, and anything else, including null, leaves it off.
        /// </summary>
        public static DependencyProperty DebugProperty = DependencyProperty.Register("Debug", typeof(string), typeof(Announce));

        [CrmInputAttribute("Debug")]
        public string Debug
        {
            get
            {
                return (string)GetValue(DebugProperty);
            }
            set
            {
                SetValue(DebugProperty, value);
            }
        }

        /// <summary>
        /// Token, TokenSecret, Pin and OAuthToken reach SetCredentials together with the configured
        /// consumer key and secret. An empty or wrong value shows up only as a false result from
        /// SetCredentials.
        /// </summary>
        public static DependencyProperty TokenProperty = DependencyProperty.Register("Token", typeof(string), typeof(Announce));

        [CrmInputAttribute("Token")]
        public string Token
        {
            get
            {
                return (string)GetValue(TokenProperty);
            }
            set
            {
                SetValue(TokenProperty, value);
            }
        }

        public static DependencyProperty TokenSecretProperty = DependencyProperty.Register("TokenSecret", typeof(string), typeof(Announce));

        [CrmInputAttribute("TokenSecret")]
        public string TokenSecret
        {
            get
            {
                return (string)GetValue(TokenSecretProperty);
            }
            set
            {
                SetValue(TokenSecretProperty, value);
            }
        }

        public static DependencyProperty PinProperty = DependencyProperty.Register("Pin", typeof(string), typeof(Announce));

        [CrmInputAttribute("Pin")]
        public string Pin
        {
            get
            {
                return (string)GetValue(PinProperty);
            }
            set
            {
                SetValue(PinProperty, value);
            }
        }

        public static DependencyProperty OAuthTokenProperty = DependencyProperty.Register("OAuthToken", typeof(string), typeof(Announce));

        [CrmInputAttribute("OAuthToken")]
        public string OAuthToken
        {
            get
            {
                return (string)GetValue(OAuthTokenProperty);
            }
            set
            {
                SetValue(OAuthTokenProperty, value);
            }
        }


        /// <summary>
        /// The one value written back to the workflow. It is set on every path that returns
        /// normally.
        /// </summary>
        public static DependencyProperty ReturnStatusProperty = DependencyProperty.Register("ReturnStatus", typeof(string), typeof(Announce));

        [CrmOutputAttribute("ReturnStatus")]
        public string ReturnStatus
        {
            get
            {
                return (string)GetValue(ReturnStatusProperty);
            }
            set
            {
                this.SetValue(ReturnStatusProperty, value);
            }
        }

        /// <summary>
        /// Configuration must be read before the Format call and before the credentials are set.
        /// The step always ends through base.Execute, which closes the activity.
        /// </summary>
        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            //  Standard CRM Plugin configuration
            IContextService contextService = (IContextService)executionContext.GetService(typeof(IContextService));
            IWorkflowContext wkflCntx = contextService.Context;
            Microsoft.Crm.Sdk.ICrmService crmService = wkflCntx.CreateCrmService();

            //  Get the id of the record that called this workflow
            string crmRecordGuidString = wkflCntx.PrimaryEntityId.ToString();
            
            //  Get the current date and time and reformat it...            
            string currentDateString = DateTime.UtcNow.ToString("yyyyMMddhhmmss");

            //  Define some variables to store configuration information required to access the 
            //  twitter Rest API.
            string updateSettings = string.Empty;
            string consumerKey = string.Empty;
            string consumerSecret = string.Empty;

            //  Pull configuration information from the CRM database.
            ColumnSet cSet = new ColumnSet("elronex_integrationconfigurationid", "elronex_configstring");
            
            // Both reads go through CrmSearch, which throws when no record has the given name.
            // That throw, a missing configstring column or invalid XML in the application
            // parameters all land in the catch below.
            try
            {
                //  Get configuration information for the update operation.
                DynamicEntity update = inbound.CrmSearch("elronex_integrationconfiguration", "elronex_name", "Twitter.Update", cSet, crmService);
                // This string is later used as a format string, with {0} becoming the primary
                // record's Guid. Literal braces in it must be doubled, otherwise Format throws
                // outside any catch.
                updateSettings = update["elronex_configstring"].ToString();

                //  Get configuration information for the entirety of the Twitter REST application.
                DynamicEntity twitter = inbound.CrmSearch("elronex_integrationconfiguration", "elronex_name", "Twitter.ApplicationParameters", cSet, crmService);
                XmlDocument doc = new XmlDocument();
                // The application parameters are stored as XML, and ConsumerKey and ConsumerSecret
                // are read from that document.
                doc.LoadXml(twitter.Properties["elronex_configstring"].ToString());
                consumerKey = SettingsConfiguration.GetConfigDataString(doc, "ConsumerKey");
                consumerSecret = SettingsConfiguration.GetConfigDataString(doc, "ConsumerSecret");
            }
            catch (Exception)
            {
                // Failing here means no call reaches the remote service and nothing is written to
                // CRM.
                ReturnStatus = "Fail";
                return base.Execute(executionContext);
            }

            //  Finalize the configuration of the REST call...
            updateSettings = string.Format(updateSettings, crmRecordGuidString);

            //  Set debug flags as defined...
            bool debug;
            if (Debug == "true")
            {
                debug = true;
            }
            else
            {
                debug = false;
            }

            //  Beging actual processing.
            XDocument response = new XDocument();
            
            meldaza twitter4ELRONEX = new meldaza();
            // When SetCredentials returns false, the update is never sent and the status is
            // "Fail".
            if (twitter4ELRONEX.SetCredentials(consumerKey, consumerSecret, Pin, Token, TokenSecret, OAuthToken))
            {
                string updateResponse = twitter4ELRONEX.Update(Announcement);

                // Parse throws XmlException when the response is not XML, which stops the step
                // before anything is written to CRM.
                response = XDocument.Parse(updateResponse);

                //  Transform the twitter response into CRM records and create or update them.
                ReturnStatus = inbound.CrmTransaction(crmService, elronex_transformation.Transform(updateResponse, updateSettings, debug)) ? "Success" : "Fail";
            }
            else
            {
                ReturnStatus = "Fail";
            }

            updateSettings = null;
            response = null;
            // Reached after both branches, with ReturnStatus already set.
            return base.Execute(executionContext);
        }
    }
}
