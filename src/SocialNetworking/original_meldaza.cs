using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;

using System.Web;

namespace ELRONEX.SocialNetworking
{
    /// <summary>
    /// Wraps REST calls to twitter.com that use HTTP Basic credentials held in TwitterCreds. Each
    /// GET or POST clears that credential, so SetCredentials must be called again before every
    /// request.
    /// </summary>
    internal class original_meldaza
    {
        #region === Twitter API Enums ===
        private enum TwitterObject
        {
            account, followers, friends, statuses, users, direct_messages, friendships, favorites, notifications, blocks
        }
        private enum TwitterMethods
        {
            verify_credentials, end_session, update_delivery_device, update_profile_colors, update_profile_image, update_profile_background_image, rate_limit_status,
            update_profile, ids, public_timeline, friends_timeline, user_timeline, show, update, replies, destroy, friends, followers, direct_messages, sent,
            n_ew,
            create, exists, favorites, follow, leave, test
        }
        private enum TwitterResponseFormat
        {
            xml, json, rss, atom
        }
        private enum TwitterRequest
        {
            GET, POST
        }

        private CredentialCache TwitterCreds = new CredentialCache();
        #endregion

        #region === Twitter API URLs ===
        protected const string TwitterAPIbaseURL = "https://twitter.com/{0}/{1}.{3}";
        protected const string TwitterAPIuserURL = "https://twitter.com/{0}/{1}/{2}.{3}";
        #endregion

        #region === Additonal ===
        //method crafted to verify users credentials
        public string VerifyCredentials(string _username, string _password)
        {
            Uri VerifyURL = new Uri(getURL(TwitterObject.account.ToString(), TwitterMethods.verify_credentials.ToString(), null, TwitterResponseFormat.xml.ToString()));

            // SetCredentials must run right before SendRequest, because SendRequest removes the
            // credential once the request completes.
            if (SetCredentials(_username, _password))
            {
                string result = SendRequest(VerifyURL, TwitterCreds, TwitterRequest.GET.ToString());
                return result;
            }
            else
            {
                return "An Error Occured";
            }
        }

        public bool SetCredentials(string _username, string _password)
        {
            try
            {
                // CredentialCache.Add throws ArgumentException when a Basic entry for this URI
                // already exists. That happens when a previous request threw before its cleanup.
                TwitterCreds.Add(new Uri("https://twitter.com"), "Basic", new NetworkCredential(_username, _password));
            }
            catch (ArgumentException)
            {
                // Empty names are refused only when replacing an existing entry. On a first Add,
                // empty strings are stored and true is returned.
                if (_username == "" || _password == "")
                {
                    return false;
                }
                TwitterCreds.Remove(new Uri("https://twitter.com"), "Basic");
                TwitterCreds.Add(new Uri("https://twitter.com"), "Basic", new NetworkCredential(_username, _password));
            }
            return true;
        }
        #endregion

        #region === Twitter API Methods ===
        public string GetFollowers(string _user)
        {
            Uri followersURL = new Uri(getURL(TwitterObject.followers.ToString(), TwitterMethods.ids.ToString(), _user, TwitterResponseFormat.xml.ToString()));

            string result = SendRequest(followersURL, TwitterCreds, TwitterRequest.GET.ToString());
            return result;
        }

        public string GetFollowersStatus(string _user)
        {
            return GetFollowersStatus(_user, 1);
        }

        public string GetFollowersStatus(string _user, int _page)
        {
            // The page number is appended after the format extension, e.g. xml and page 2 give
            // "xml?page=2".
            Uri followersStatusURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.followers.ToString(), _user, string.Format("{0}?page={1}", TwitterResponseFormat.xml.ToString(), _page)));

            string result = SendRequest(followersStatusURL, TwitterCreds, TwitterRequest.GET.ToString());
            return result;
        }

        public string GetFriends(string _user)
        {
            Uri friendsURL = new Uri(getURL(TwitterObject.friends.ToString(), TwitterMethods.ids.ToString(), _user, TwitterResponseFormat.xml.ToString()));

            string result = SendRequest(friendsURL, TwitterCreds, TwitterRequest.GET.ToString());
            return result;
        }

        public string GetFriendsStatus(string _user)
        {
            return GetFriendsStatus(_user, 1);
        }

        public string GetFriendsStatus(string _user, int _page)
        {
            Uri friendsStatusURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.friends.ToString(), _user, string.Format("{0}?page={1}", TwitterResponseFormat.xml.ToString(),_page)));

            string result = SendRequest(friendsStatusURL, TwitterCreds, TwitterRequest.GET.ToString());
            return result;
        }

        public string GetReplies()
        {
            // Defaults to since_id 1 and page 1.
            return GetReplies("1", "1");
        }

        public string GetReplies(string _id)
        {
            return GetReplies(_id, "1");
        }

        public string GetReplies(string _id, string _page)
        {
            Uri updatesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.replies.ToString(), null, string.Format("{0}?since_id={1}&page={2}", TwitterResponseFormat.xml.ToString(), _id, _page)));

            string result = SendRequest(updatesURL, TwitterCreds, TwitterRequest.GET.ToString());
            return result;
        }

        public string GetUpdates()
        {
            // since_id 1 asks for the timeline from the start.
            return GetUpdates("1");
        }

        public string GetUpdates(string _id)
        {
            // _id is inserted into the query string unchanged, so it must already be a valid query
            // value.
            Uri updatesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.user_timeline.ToString(), null, string.Format("{0}?since_id={1}", TwitterResponseFormat.xml.ToString(), _id)));

            string result = SendRequest(updatesURL, TwitterCreds, TwitterRequest.GET.ToString());
            return result;
        }


        // Twettle Updaters
        public string Update(string _announcement, string _source)
        {
            Uri updatesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.update.ToString(), null, TwitterResponseFormat.xml.ToString()));
            // The body is a form post built by plain formatting, with the two values inserted as
            // given.
            return SendRequest(updatesURL, TwitterCreds, TwitterRequest.POST.ToString(), string.Format("status={0}&source={1}", _announcement, _source));
        }

        #endregion

        #region === Internal Functions ===
        private string getURL(string _object, string _method, string _user, string _format)
        {
            if (_user == null)
            {
                return string.Format(TwitterAPIbaseURL, _object, _method, _user, _format);
            }
            else
            {
                return string.Format(TwitterAPIuserURL, _object, _method, _user, _format);
            }
        }

        private string SendRequest(Uri _URL, CredentialCache _creds, string _type)
        {
            return SendRequest(_URL, _creds, _type, null);
        }

        private string SendRequest(Uri _URL, CredentialCache _creds, string _type, string _message)
        {

            string TwitterResponse = string.Empty;

            switch (_type)
            {
                case "GET":
                    WebClient sendrequest = new WebClient();
                    // The cache is passed as a whole, so WebClient picks the Basic entry matching
                    // the request URI.
                    if (_creds != null) { sendrequest.Credentials = _creds; }
                    try
                    {
                        using (Stream TwitterData = sendrequest.OpenRead(_URL)) using (StreamReader response = new StreamReader(TwitterData)) TwitterResponse = response.ReadToEnd();
                    }
                    catch (System.Net.WebException ex)
                    {
                        // Only a 404 becomes a null result. Every other WebException propagates to
                        // the caller.
                        if (ex.Response is System.Net.HttpWebResponse)
                        {
                            if ((ex.Response as HttpWebResponse).StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                return null;
                            }
                        }
                        throw ex;
                    }
                    // Reached only after the body was read. On a thrown exception the credential
                    // stays cached, and the next SetCredentials replaces it.
                    TwitterCreds.Remove(new Uri("https://twitter.com"), "Basic");
                    sendrequest.Dispose();
                    return TwitterResponse;
                case "POST":
                    HttpWebRequest postrequest = (HttpWebRequest)WebRequest.Create(_URL);
                    postrequest.Credentials = _creds;
                    postrequest.Method = _type;
                    postrequest.ContentType = "application/x-www-form-urlencoded";
                    // Timeout is in milliseconds, so this is 100 seconds.
                    postrequest.Timeout = 100000;

                    // The body is ASCII-encoded, so characters outside ASCII reach the server as
                    // '?'.
                    byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(_message);
                    // Sends the body at once instead of first waiting for an HTTP 100 Continue
                    // reply.
                    postrequest.ServicePoint.Expect100Continue = false;
                    // ContentLength must equal the byte count actually written below.
                    postrequest.ContentLength = messageBytes.Length;

                    using (Stream messageStreamOut = postrequest.GetRequestStream()) { messageStreamOut.Write(messageBytes, 0, messageBytes.Length); messageStreamOut.Close(); }
                    using (WebResponse twitterres = postrequest.GetResponse())
                    {
                        using (StreamReader response = new StreamReader(twitterres.GetResponseStream()))
                        {
                            TwitterResponse = response.ReadToEnd();
                        }
                        postrequest = null;
                        twitterres.Close();
                    }
                    TwitterCreds.Remove(new Uri("https://twitter.com"), "Basic");
                    return TwitterResponse;
                default:
                    // Any request type other than GET or POST sends nothing and returns an empty
                    // string.
                    TwitterCreds.Remove(new Uri("https://twitter.com"), "Basic");
                    return "";
            }
        }

        private string ErrorReporter()
        {
            return null;
        }

        #endregion
    }
}
