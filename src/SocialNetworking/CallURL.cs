using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using Microsoft.Crm.Sdk;

namespace ELRONEX.SocialNetworking
{
    /// <summary>
    /// Sends one HTTP request and returns the response body as text.
    /// </summary>
    class CallURL
    {
        //  This code is pulled directly from the MSDN reference information...with some modifications.
        //  http://msdn.microsoft.com/en-us/library/debx8sh9.aspx

        public string SendRequest(string _URL, CredentialCache _creds, string _method, string _message)
        {
            // A protocol error is rethrown as a WebException whose message is the numeric status
            // code, so 401 gives "401". Other WebException statuses, such as a timeout, return an
            // empty string.
            string outputResponse = string.Empty;
            try
            {
                // Create a new 'HttpWebRequest' Object to the passed URL.  
                HttpWebRequest _HttpWReq = (HttpWebRequest)WebRequest.Create(_URL);

                // Add the method (GET, POST, etc.) 
                _HttpWReq.Method = _method;

                // Assign the credentials
                _HttpWReq.Credentials = _creds;

                //  Allow twitter up to 100 seconds to compile a response.
                _HttpWReq.Timeout = 100000;

                //  Do not send the Expect: 100-continue header.
                _HttpWReq.ServicePoint.Expect100Continue = false;

                //  Do post string for oauth updates if the operation is post.
                if (_method == "POST")
                {
                    // Create POST _message...
                    string postData = _message;

                    // Encoding.ASCII turns any non-ASCII character into '?', so _message must
                    // already be percent-encoded.
                    _HttpWReq.ContentType = "application/x-www-form-urlencoded";

                    // We use the ASCII Encoding to obatin the bytes for our _message.
                    byte[] PostData = Encoding.ASCII.GetBytes(postData);

                    // Pass length of data.
                    _HttpWReq.ContentLength = PostData.Length;

                    // We open a stream for writing the _message bytes and then close it.
                    using (Stream PostStream = _HttpWReq.GetRequestStream())
                    {
                        // ContentLength was set to this length, so exactly these bytes must be
                        // written.
                        PostStream.Write(PostData, 0, PostData.Length);
                        PostStream.Close();
                    }
                }

                // Assign the response object of 'HttpWebRequest' to a 'HttpWebResponse' variable.
                using (WebResponse _WebResp = _HttpWReq.GetResponse())
                {
                    // Instantiate a new 'StreamReader' object and using it read the actual 
                    // content of the response.
                    using (StreamReader _SReader = new StreamReader(_WebResp.GetResponseStream()))
                    {
                        outputResponse = _SReader.ReadToEnd();
                    }
                    _HttpWReq = null;
                    _WebResp.Close();
                }
                _HttpWReq = null;
            }
            catch (WebException webExcp)
            {
                if (webExcp.Status == WebExceptionStatus.ProtocolError)
                {
                    outputResponse = "Error";
                    // ProtocolError means the server sent a response, so the cast to
                    // HttpWebResponse holds.
                    throw new WebException(((int)((HttpWebResponse)webExcp.Response).StatusCode).ToString());
                }
            }
            catch (Exception e)
            {
                outputResponse = "Error";
                throw e;
            }
            return outputResponse;
        }
    }
}
