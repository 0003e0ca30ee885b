// Stand-in for Twitter's REST API, run from the command line with one account:
//   <port> <screen name> <consumer key> <consumer secret> <access token> <access token secret> <request token> <pin>
using System;
using System.Threading;
using Twitter;

TwitterServer server = new TwitterServer(int.Parse(args[0]), args[1], args[2], args[3], args[4], args[5], args[6], args[7]);
server.Start();
Console.WriteLine("Twitter stand-in for @" + args[1] + " at " + server.Url);
Thread.Sleep(Timeout.Infinite);
