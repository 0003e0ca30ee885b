using System;
using System.Linq;
using System.Net;
using ELRONEX.SocialNetworking;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Twitter;
using Xunit;

/// <summary>
/// Runs the steps as the example host does, against one Twitter stand-in whose address is set
/// before the first step runs.
/// </summary>
public class StepTests
{
    private static readonly TwitterServer Twitter;

    static StepTests()
    {
        Twitter = new TwitterServer(0, "alice", "consumer-key", "consumer-secret", "access-token", "access-secret", "request-token", "1234");
        Twitter.Start();
        Environment.SetEnvironmentVariable("TWITTER_URL", Twitter.Url);
    }

    [Fact]
    public void AnnouncePostsAndMarksTheRecord()
    {
        CrmService crmService = Program.CreateCrm();

        Assert.Equal("Success", Program.Run(crmService, new Announce { Announcement = "Open 9 & 5, 100% sure", Token = "access-token", TokenSecret = "access-secret" }));
        Status posted = Twitter.Statuses.Last();
        Assert.Equal(("alice", "Open 9 & 5, 100% sure"), (posted.ScreenName, posted.Text));
        Assert.Equal(posted.Id.ToString(), crmService.Records.Single(r => r.Name == "meldaza_announcement")["meldaza_statusid"]);

        meldaza twitter = new meldaza();
        twitter.SetCredentials("consumer-key", "consumer-secret", null, "access-token", "access-secret", null);
        twitter.Update("1+1=2 & more", "web");
        Assert.Equal("1+1=2 & more", Twitter.Statuses.Last().Text);
    }

    [Fact]
    public void AnnounceFailsWithoutConfigurationOrCredentials()
    {
        int posted = Twitter.Statuses.Count;
        CrmService crmService = Program.CreateCrm();
        crmService.Records.RemoveAll(r => r.Name == "elronex_integrationconfiguration" && (string)r["elronex_name"] == "Twitter.Update");

        Assert.Equal("Fail", Program.Run(crmService, new Announce { Announcement = "not posted", Token = "access-token", TokenSecret = "access-secret" }));
        Assert.Equal("Fail", Program.Run(Program.CreateCrm(), new Announce { Announcement = "not posted" }));
        Assert.Equal(posted, Twitter.Statuses.Count);
    }

    [Fact]
    public void GetRepliesMapsEveryPage()
    {
        string lastId = Twitter.Statuses.Count.ToString();
        for (int i = 0; i < 25; i++)
        {
            Twitter.Post(i % 2 == 0 ? "bob" : "carol", "@alice reply " + i);
        }
        CrmService crmService = Program.CreateCrm();

        string newest = Program.Run(crmService, new GetReplies { LastId = lastId, UserName = "alice", Password = "secret", Token = "access-token", TokenSecret = "access-secret" });
        Assert.Equal(Twitter.Statuses.Last().Id.ToString(), newest);
        Assert.Equal(25, crmService.Records.Count(r => r.Name == "meldaza_reply"));
        Assert.Equal(new[] { "bob", "carol" }, crmService.Records.Where(r => r.Name == "contact").Select(r => (string)r["nickname"]).OrderBy(n => n));

        Assert.Equal(newest, Program.Run(Program.CreateCrm(), new GetReplies { LastId = newest, UserName = "alice", Password = "secret", Token = "access-token", TokenSecret = "access-secret" }));

        // A later page that fails keeps LastId, and no page is mapped twice.
        Twitter.Missing.Add("/statuses/replies.xml?since_id=" + lastId + "&page=2");
        CrmService failed = Program.CreateCrm();
        Assert.Equal(lastId, Program.Run(failed, new GetReplies { LastId = lastId, UserName = "alice", Password = "secret", Token = "access-token", TokenSecret = "access-secret" }));
        Assert.DoesNotContain(failed.Records, r => r.Name == "meldaza_reply");
    }

    [Fact]
    public void GetUpdatesCreatesThenUpdates()
    {
        string lastId = Twitter.Statuses.Count.ToString();
        Twitter.Post("alice", "first");
        Twitter.Post("bob", "not alice's");
        Status second = Twitter.Post("alice", "second");
        CrmService crmService = Program.CreateCrm();

        Assert.Equal(second.Id.ToString(), Program.Run(crmService, new GetUpdates { LastId = lastId, Token = "access-token", TokenSecret = "access-secret" }));
        Assert.Equal(new[] { "second", "first" }, crmService.Records.Where(r => r.Name == "meldaza_update").Select(r => (string)r["meldaza_text"]));

        Assert.Equal(second.Id.ToString(), Program.Run(crmService, new GetUpdates { LastId = lastId, Token = "access-token", TokenSecret = "access-secret" }));
        Assert.Equal(2, crmService.Records.Count(r => r.Name == "meldaza_update"));
    }

    [Fact]
    public void OAuthRefusesABadSecretAndExchangesAPin()
    {
        WebException refused = Assert.Throws<WebException>(() => Program.Run(Program.CreateCrm(), new Announce { Announcement = "refused", Token = "access-token", TokenSecret = "wrong" }));
        Assert.Equal("401", refused.Message);

        Assert.Equal("Success", Program.Run(Program.CreateCrm(), new Announce { Announcement = "with a PIN", Pin = "1234", OAuthToken = "request-token" }));
        Assert.Equal("with a PIN", Twitter.Statuses.Last().Text);
    }
}
