/*
 * Workflow step that pulls replies from a meldaza client, starting after LastId, and writes them
 * into CRM through elronex_transformation.Transform and inbound.CrmTransaction. Execute loads the
 * Twitter.GetReplies mapping and the application keys, then fetches the first page with token
 * credentials. While each page is full, it keeps requesting numbered pages using UserName and
 * Password. Every kept page is mapped in fetch order. ReturnStatus carries the marker for the next
 * run. It is the first status id of the first page on success, or the incoming LastId on the
 * failures this code catches.
 */
#region using
using System;
using System.ComponentModel.Design;
using System.Collections.Generic;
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
    [CrmWorkflowActivity("Get Replies", "ELRONEX Social Networking")]
    public class GetReplies : Activity
    {
        public static DependencyProperty UserNameProperty = DependencyProperty.Register("UserName", typeof(string), typeof(GetReplies));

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

        public static DependencyProperty PasswordProperty = DependencyProperty.Register("Password", typeof(string), typeof(GetReplies));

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

        /// <summary>
        /// The marker passed to every GetReplies call. The step's output replaces it, so
        /// ReturnStatus can be fed back in as Last Id on the next run.
        /// </summary>
        public static DependencyProperty LastIdProperty = DependencyProperty.Register("LastId", typeof(string), typeof(GetReplies));

        [CrmInputAttribute("Last Id")]
        public string LastId
        {
            get
            {
                return (string)GetValue(LastIdProperty);
            }
            set
            {
                SetValue(LastIdProperty, value);
            }
        }

        public static DependencyProperty DebugProperty = DependencyProperty.Register("Debug", typeof(string), typeof(GetReplies));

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

        public static DependencyProperty TokenProperty = DependencyProperty.Register("Token", typeof(string), typeof(GetReplies));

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

        public static DependencyProperty TokenSecretProperty = DependencyProperty.Register("TokenSecret", typeof(string), typeof(GetReplies));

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

        public static DependencyProperty PinProperty = DependencyProperty.Register("Pin", typeof(string), typeof(GetReplies));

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

        public static DependencyProperty OAuthTokenProperty = DependencyProperty.Register("OAuthToken", typeof(string), typeof(GetReplies));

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
        /// Holds a status id rather than a Success or Fail flag, so callers must not compare it
        /// with those words.
        /// </summary>
        public static DependencyProperty ReturnStatusProperty = DependencyProperty.Register("ReturnStatus", typeof(string), typeof(GetReplies));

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

        protected override ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            //  Standard CRM Plugin configuration...
            IContextService contextService = (IContextService)executionContext.GetService(typeof(IContextService));
            IWorkflowContext wkflCntx = contextService.Context;
            Microsoft.Crm.Sdk.ICrmService crmService = wkflCntx.CreateCrmService();

            //  Get the id of the record that called this workflow
            string crmRecordGuidString = wkflCntx.PrimaryEntityId.ToString();

            //  Look at the CRM database to grab configuration info.
            //  Define some variables to store configuration information required to access the 
            //  twitter Rest API.
            string getRepliesSettings = string.Empty;
            string consumerKey = string.Empty;
            string consumerSecret = string.Empty;

            //  Pull configuration information from the CRM database.
            ColumnSet cSet = new ColumnSet("elronex_integrationconfigurationid", "elronex_configstring");

            // As in Announce, a missing configuration record throws from CrmSearch. Here the step
            // answers with the unchanged LastId, so the next run starts from the same point.
            try
            {
                //  Get configuration information for the get replies operation.
                DynamicEntity replies = inbound.CrmSearch("elronex_integrationconfiguration", "elronex_name", "Twitter.GetReplies", cSet, crmService);
                getRepliesSettings = replies["elronex_configstring"].ToString();

                //  Get configuration information for the entirety of the Twitter REST application.
                DynamicEntity twitter = inbound.CrmSearch("elronex_integrationconfiguration", "elronex_name", "Twitter.ApplicationParameters", cSet, crmService);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(twitter.Properties["elronex_configstring"].ToString());
                consumerKey = SettingsConfiguration.GetConfigDataString(doc, "ConsumerKey");
                consumerSecret = SettingsConfiguration.GetConfigDataString(doc, "ConsumerSecret");
            }
            catch (Exception)
            {
                ReturnStatus = LastId;
                return base.Execute(executionContext);
            }

            //  Set debug flags as defined...
            bool debug;
            // Only the exact lowercase value "true" turns on debug mode for Transform.
            if (Debug == "true")
            {
                debug = true;
            }
            else
            {
                debug = false;
            }

            //  Begin actual processing...
            XDocument backLogRepliyResponse = new XDocument();
            List<XDocument> replyResponseList = new List<XDocument>();
            List<string> replyResponseListString = new List<string>();
            string returnLastId = LastId;

            meldaza twitter4ELRONEX = new meldaza();
            twitter4ELRONEX.SetCredentials(consumerKey, consumerSecret, Pin, Token, TokenSecret, OAuthToken);
            
            // The first page is requested with only LastId, and later pages add a page number.
            string getRepliesResponse = twitter4ELRONEX.GetReplies(LastId);

            int pageCount;
            try
            {
                // A null response makes Parse throw ArgumentNullException, and that catch also
                // empties the kept pages.
                backLogRepliyResponse = XDocument.Parse(getRepliesResponse);
                pageCount = 1;
                // First throws InvalidOperationException when the page has no status. A status
                // lacking an id element throws NullReferenceException. Both happen before this
                // page is added, so the list stays empty and nothing is mapped.
                returnLastId = backLogRepliyResponse.Root.Elements("status").First().Element("id").Value;

                replyResponseListString.Add(getRepliesResponse);

                //  Keep reading pages while a full page of 20 statuses is returned.
                while (backLogRepliyResponse.Root.Elements("status").Count() == 20)
                {
                    // Later pages switch to the two-argument credentials, UserName and Password,
                    // before each request.
                    twitter4ELRONEX.SetCredentials(UserName, Password);
                    // pageCount is pre-incremented, so a full first page leads to requests for
                    // "2", then "3", and so on. LastId stays the same in every request.
                    getRepliesResponse = twitter4ELRONEX.GetReplies(LastId, (++pageCount).ToString());
                    backLogRepliyResponse = XDocument.Parse(getRepliesResponse);
                    // An empty page is not kept, but it still ends the loop because its count is
                    // not 20. A page of 1 to 19 statuses is kept and also ends the loop.
                    if (backLogRepliyResponse.Root.Elements("status").Count() != 0)
                    {
                        replyResponseListString.Add(getRepliesResponse);
                    }
                }
            }
            catch (ArgumentNullException )
            {
                // Only these three exceptions are caught, so an XmlException from a non-XML page
                // leaves the step. A failure on a later page also returns LastId and drops the
                // kept pages, so the next run fetches and maps every page once.
                returnLastId = LastId;
                replyResponseListString.Clear();
            }
            catch (NullReferenceException )
            {
                returnLastId = LastId;
            }
            catch (InvalidOperationException )
            {
                returnLastId = LastId;
            }

            //  Transform each page of replies into CRM records.
            if (replyResponseListString.Count > 0)
            {
                try
                {
                    // Pages are mapped in fetch order. If one throws, the loop stops and LastId is
                    // returned unchanged, so the next run fetches and maps the already written
                    // pages again. A page the mapper refuses also returns LastId.
                    for (int ctr = 0; ctr < replyResponseListString.Count; ctr++)
                    {
                        // Transform turns the raw page into the record XML that CrmTransaction
                        // reads, using the mapping and the debug flag. A false result resets the
                        // marker, but the loop goes on to the remaining pages.
                        if (!inbound.CrmTransaction(crmService, elronex_transformation.Transform(replyResponseListString[ctr], getRepliesSettings, debug)))
                        {
                            returnLastId = LastId;
                        }
                    }
                }
                catch (NullReferenceException ) 
                {
                    // Exceptions of other types thrown by the mapper leave Execute without setting
                    // ReturnStatus.
                    returnLastId = LastId;
                }
                catch (InvalidOperationException ) 
                {
                    returnLastId = LastId;
                }
            }
            getRepliesSettings = null;
            backLogRepliyResponse = null;
            // Set only after every kept page has been tried, with either the new id or the
            // incoming LastId.
            ReturnStatus = returnLastId;
            return base.Execute(executionContext);
        }

        
    }
}
