/*
 * Builds Twitter REST URLs from enum member names and sends them through one SendRequest entry
 * point. SendRequest chooses a path based on whether an OAuth access token is set. With a token,
 * the request is signed with HMAC-SHA1 and sent through CallURL. Without one, it is sent with
 * WebClient for GET or HttpWebRequest for POST, using the Basic credential in TwitterCreds. The
 * two SetCredentials overloads decide which path is taken: the Basic overload clears the token,
 * and the OAuth overload sets it or leaves it null. So the overload called last before a request
 * decides how that request is authenticated.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text;
using System.Net;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

using System.Web;

namespace ELRONEX.SocialNetworking
{
    /// <summary>
    /// Wraps REST calls to the Twitter service at TWITTER_URL (https://twitter.com when unset).
    /// While an OAuth access token is held every request is signed with it and sent through
    /// CallURL. Otherwise requests use HTTP Basic credentials held in TwitterCreds; each GET or
    /// POST clears that credential, so SetCredentials must be called again before every request.
    /// </summary>
    internal class meldaza
    {
        #region === Twitter API Enums ===
        /// <summary>
        /// Member names are turned into URL path segments with ToString, so renaming a member
        /// changes the endpoint it addresses.
        /// </summary>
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
            /// <summary>
            /// Used as the file extension of the endpoint; callers append a query string to this
            /// value when they need one.
            /// </summary>
            xml, json, rss, atom
        }
        /// <summary>
        /// Compared as text against the request type in SendRequest and SendOAuthRequest, and also
        /// used as the HTTP method and the first part of the OAuth signature base.
        /// </summary>
        private enum TwitterRequest
        {
            GET, POST
        }

        /// <summary>
        /// Holds at most one Basic entry, keyed by TwitterURL and "Basic".
        /// </summary>
        private CredentialCache TwitterCreds = new CredentialCache();

        // OAuth 1.0a values; OAuthAccessToken is null while requests use Basic credentials.
        private string OAuthConsumerKey;
        private string OAuthConsumerSecret;
        private string OAuthAccessToken;
        private string OAuthAccessTokenSecret;
        #endregion

        #region === Twitter API URLs ===
        /// <summary>
        /// Read once when the type is first used, so changing the variable later has no effect in a
        /// running process.
        /// </summary>
        protected static readonly string TwitterURL = Environment.GetEnvironmentVariable("TWITTER_URL") ?? "https://twitter.com";
        protected static readonly string TwitterAPIbaseURL = TwitterURL + "/{0}/{1}.{3}";
        protected static readonly string TwitterAPIuserURL = TwitterURL + "/{0}/{1}/{2}.{3}";
        #endregion

        #region === Additonal ===
        //method crafted to verify users credentials
        public string VerifyCredentials(string _username, string _password)
        {
            Uri VerifyURL = new Uri(getURL(TwitterObject.account.ToString(), TwitterMethods.verify_credentials.ToString(), null, TwitterResponseFormat.xml.ToString()));

            // Switches this instance to Basic authentication, because SetCredentials clears any
            // OAuth token.
            if (SetCredentials(_username, _password))
            {
                return SendRequest(VerifyURL, TwitterCreds, TwitterRequest.GET.ToString());
            }
            else
            {
                // Reached only when a Basic entry already existed and the user name or password is
                // empty.
                return "An Error Occured";
            }
        }

        public bool SetCredentials(string _username, string _password)
        {
            // Clearing the token makes SendRequest take the Basic path.
            OAuthAccessToken = null;
            try
            {
                // CredentialCache.Add throws ArgumentException when an entry for the same URI and
                // scheme already exists.
                TwitterCreds.Add(new Uri(TwitterURL), "Basic", new NetworkCredential(_username, _password));
            }
            catch (ArgumentException)
            {
                // An empty user name or password leaves the older entry in place and reports
                // failure; a null value does not match "" and continues to the replacement.
                if (_username == "" || _password == "")
                {
                    return false;
                }
                // Replaces the existing entry so the newest name and password are used.
                TwitterCreds.Remove(new Uri(TwitterURL), "Basic");
                TwitterCreds.Add(new Uri(TwitterURL), "Basic", new NetworkCredential(_username, _password));
            }
            return true;
        }

        /// <summary>
        /// Keeps the consumer key and secret, and Token with TokenSecret as the access token. With
        /// no Token, an authorised request token (OAuthToken) and its Pin are exchanged at
        /// oauth/access_token for one. Returns whether a consumer key and an access token are held.
        /// </summary>
        public bool SetCredentials(string _consumerKey, string _consumerSecret, string _pin, string _token, string _tokenSecret, string _oauthToken)
        {
            OAuthConsumerKey = _consumerKey;
            OAuthConsumerSecret = _consumerSecret;
            OAuthAccessToken = _token;
            OAuthAccessTokenSecret = _tokenSecret;
            // The exchange runs only when there is no access token and both a request token and a
            // pin are supplied.
            if (string.IsNullOrEmpty(_token) && !string.IsNullOrEmpty(_oauthToken) && !string.IsNullOrEmpty(_pin))
            {
                // The request token's secret is not kept, so the exchange is signed with an empty one.
                OAuthAccessToken = _oauthToken;
                OAuthAccessTokenSecret = string.Empty;
                // Because OAuthAccessToken is now set, SendRequest routes this POST through
                // SendOAuthRequest, and oauth_verifier is included in the signed parameters. The
                // form-encoded reply is parsed as a query string.
                NameValueCollection accessToken = HttpUtility.ParseQueryString(SendRequest(new Uri(TwitterURL + "/oauth/access_token"), null, TwitterRequest.POST.ToString(), "oauth_verifier=" + Uri.EscapeDataString(_pin)));
                OAuthAccessToken = accessToken["oauth_token"];
                OAuthAccessTokenSecret = accessToken["oauth_token_secret"];
            }
            // A missing oauth_token in the exchange reply makes this check fail. Setting the token
            // to null sends later requests down the Basic path.
            if (string.IsNullOrEmpty(OAuthConsumerKey) || string.IsNullOrEmpty(OAuthAccessToken))
            {
                OAuthAccessToken = null;
                return false;
            }
            return true;
        }
        #endregion

        #region === Twitter API Methods ===
        public string GetFollowers(string _user)
        {
            // Produces a URL such as /followers/ids/bob.xml, because a user is given.
            Uri followersURL = new Uri(getURL(TwitterObject.followers.ToString(), TwitterMethods.ids.ToString(), _user, TwitterResponseFormat.xml.ToString()));

            return SendRequest(followersURL, TwitterCreds, TwitterRequest.GET.ToString());
        }

        public string GetFollowersStatus(string _user)
        {
            return GetFollowersStatus(_user, 1);
        }

        public string GetFollowersStatus(string _user, int _page)
        {
            // The page is appended to the format value; user "bob" with page 2 becomes
            // /statuses/followers/bob.xml?page=2.
            Uri followersStatusURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.followers.ToString(), _user, string.Format("{0}?page={1}", TwitterResponseFormat.xml.ToString(), _page)));

            return SendRequest(followersStatusURL, TwitterCreds, TwitterRequest.GET.ToString());
        }

        public string GetFriends(string _user)
        {
            Uri friendsURL = new Uri(getURL(TwitterObject.friends.ToString(), TwitterMethods.ids.ToString(), _user, TwitterResponseFormat.xml.ToString()));

            return SendRequest(friendsURL, TwitterCreds, TwitterRequest.GET.ToString());
        }

        public string GetFriendsStatus(string _user)
        {
            return GetFriendsStatus(_user, 1);
        }

        public string GetFriendsStatus(string _user, int _page)
        {
            Uri friendsStatusURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.friends.ToString(), _user, string.Format("{0}?page={1}", TwitterResponseFormat.xml.ToString(),_page)));

            return SendRequest(friendsStatusURL, TwitterCreds, TwitterRequest.GET.ToString());
        }

        public string GetReplies()
        {
            // With no arguments, this asks for replies since id 1, page 1.
            return GetReplies("1", "1");
        }

        public string GetReplies(string _id)
        {
            return GetReplies(_id, "1");
        }

        public string GetReplies(string _id, string _page)
        {
            // A null user selects the format without a user segment; since_id and page are
            // inserted without escaping.
            Uri repliesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.replies.ToString(), null, string.Format("{0}?since_id={1}&page={2}", TwitterResponseFormat.xml.ToString(), _id, _page)));

            return SendRequest(repliesURL, TwitterCreds, TwitterRequest.GET.ToString());
        }

        public string GetUpdates()
        {
            // A since_id of 1 asks for the whole available timeline.
            return GetUpdates("1");
        }

        public string GetUpdates(string _id)
        {
            // The GetUpdates activity passes its LastId here; a null id gives an empty since_id
            // value.
            Uri updatesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.user_timeline.ToString(), null, string.Format("{0}?since_id={1}", TwitterResponseFormat.xml.ToString(), _id)));

            return SendRequest(updatesURL, TwitterCreds, TwitterRequest.GET.ToString());
        }


        // Twettle Updaters
        public string Update(string _announcement, string _source)
        {
            // Both Update overloads post to statuses/update.xml and differ only in whether source
            // is sent.
            Uri updatesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.update.ToString(), null, TwitterResponseFormat.xml.ToString()));
            // The body is a form post, with the two values form-encoded.
            return SendRequest(updatesURL, TwitterCreds, TwitterRequest.POST.ToString(), string.Format("status={0}&source={1}", Uri.EscapeDataString(_announcement), Uri.EscapeDataString(_source)));
        }

        public string Update(string _announcement)
        {
            Uri updatesURL = new Uri(getURL(TwitterObject.statuses.ToString(), TwitterMethods.update.ToString(), null, TwitterResponseFormat.xml.ToString()));
            return SendRequest(updatesURL, TwitterCreds, TwitterRequest.POST.ToString(), "status=" + Uri.EscapeDataString(_announcement));
        }

        #endregion

        #region === Internal Functions ===
        /// <summary>
        /// Only null selects the format without a user; an empty string still selects the user
        /// format, giving paths such as /statuses/followers/.xml.
        /// </summary>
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
            // When a token is set, _creds is ignored and all request types go through the OAuth
            // signer.
            if (OAuthAccessToken != null)
            {
                return SendOAuthRequest(_URL, _type, _message);
            }

            string TwitterResponse = string.Empty;

            switch (_type)
            {
                case "GET":
                    WebClient sendrequest = new WebClient();
                    // The cache is attached only when the caller passes one; the OAuth exchange
                    // passes null.
                    if (_creds != null) { sendrequest.Credentials = _creds; }
                    try
                    {
                        using (Stream TwitterData = sendrequest.OpenRead(_URL)) using (StreamReader response = new StreamReader(TwitterData)) TwitterResponse = response.ReadToEnd();
                    }
                    catch (System.Net.WebException ex)
                    {
                        // A 404 returns null to the caller, while other web errors are rethrown.
                        if (ex.Response is System.Net.HttpWebResponse)
                        {
                            if ((ex.Response as HttpWebResponse).StatusCode == System.Net.HttpStatusCode.NotFound)
                            {
                                return null;
                            }
                        }
                        throw ex;
                    }
                    // Removing the entry after a successful request means the next Basic
                    // SetCredentials call adds a fresh entry instead of hitting the duplicate
                    // branch.
                    TwitterCreds.Remove(new Uri(TwitterURL), "Basic");
                    sendrequest.Dispose();
                    return TwitterResponse;
                case "POST":
                    HttpWebRequest postrequest = (HttpWebRequest)WebRequest.Create(_URL);
                    postrequest.Credentials = _creds;
                    postrequest.Method = _type;
                    postrequest.ContentType = "application/x-www-form-urlencoded";
                    // The timeout is 100000 milliseconds, that is, 100 seconds.
                    postrequest.Timeout = 100000;

                    // Bodies from Update are built with Uri.EscapeDataString and are therefore
                    // plain ASCII; a null message makes GetBytes throw.
                    byte[] messageBytes = System.Text.Encoding.ASCII.GetBytes(_message);
                    // Sends the body immediately instead of waiting for an HTTP 100 Continue
                    // reply.
                    postrequest.ServicePoint.Expect100Continue = false;
                    // Must equal the number of bytes written to the request stream below.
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
                    TwitterCreds.Remove(new Uri(TwitterURL), "Basic");
                    return TwitterResponse;
                // Any verb other than GET or POST sends nothing and returns an empty string.
                default:
                    TwitterCreds.Remove(new Uri(TwitterURL), "Basic");
                    return "";
            }
        }

        /// <summary>
        /// Signs the request with OAuth 1.0a, HMAC-SHA1, over the method, the URL without its query
        /// and every query, body and oauth parameter, and sends it through CallURL: for GET the
        /// parameters go in the query, for POST in the body.
        /// </summary>
        private string SendOAuthRequest(Uri _URL, string _type, string _message)
        {
            // Query values are decoded here and re-encoded below, so the signature covers the
            // unescaped values.
            NameValueCollection parameters = HttpUtility.ParseQueryString(_URL.Query);
            parameters.Add(HttpUtility.ParseQueryString(_message ?? string.Empty));
            parameters.Add("oauth_consumer_key", OAuthConsumerKey);
            parameters.Add("oauth_nonce", Guid.NewGuid().ToString("N"));
            parameters.Add("oauth_signature_method", "HMAC-SHA1");
            parameters.Add("oauth_timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
            parameters.Add("oauth_token", OAuthAccessToken);
            parameters.Add("oauth_version", "1.0");

            // The names are unique here, so sorting by the encoded name orders every pair.
            string baseURL = _URL.GetLeftPart(UriPartial.Path);
            string normalized = string.Join("&", parameters.AllKeys.OrderBy(name => Uri.EscapeDataString(name), StringComparer.Ordinal).Select(name => Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(parameters[name])));
            // Method, then the escaped URL without its query, then the escaped parameter string,
            // joined with ampersands, for example
            // GET&https%3A%2F%2Ftwitter.com%2Fstatuses%2Fuser_timeline.xml&... .
            string signatureBase = _type + "&" + Uri.EscapeDataString(baseURL) + "&" + Uri.EscapeDataString(normalized);
            // The key is the escaped consumer secret and token secret joined by "&"; with an empty
            // token secret, the key ends in "&".
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.ASCII.GetBytes(Uri.EscapeDataString(OAuthConsumerSecret ?? string.Empty) + "&" + Uri.EscapeDataString(OAuthAccessTokenSecret ?? string.Empty))))
            {
                // The signature is appended after signing, so it is not part of its own base
                // string.
                normalized += "&oauth_signature=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.ASCII.GetBytes(signatureBase))));
            }

            if (_type == TwitterRequest.GET.ToString())
            {
                // For GET, every parameter, including the original query, goes in the rebuilt
                // query of the path-only URL.
                return new CallURL().SendRequest(baseURL + "?" + normalized, null, _type, null);
            }
            // For POST, the full original URL is kept, so any query parameters appear in both the
            // URL and the signed body.
            return new CallURL().SendRequest(_URL.AbsoluteUri, null, _type, normalized);
        }

        private string ErrorReporter()
        {
            return null;
        }

        #endregion
    }
}
