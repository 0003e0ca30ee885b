using System;
using System.Linq;
using System.Xml.Linq;
using ELRONEX.Integration;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Xunit;

public class InboundTests
{
    private static string Records(string crmEntity, string records)
    {
        return "<records source='Twitter' crm_entity='" + crmEntity + "' source_object='status'>" + records + "</records>";
    }

    private static string Attrib(string name, string type, string value)
    {
        return "<attrib crm_name='" + name + "' crm_type='" + type + "' force_update='true'>" + value + "</attrib>";
    }

    [Fact]
    public void RootWithoutSourceWritesNothing()
    {
        CrmService crmService = new CrmService();

        Assert.False(inbound.CrmTransaction(crmService, "<records crm_entity='contact' source_object='status'><record crm_id=''>" + Attrib("nickname", "StringProperty", "bob") + "</record></records>"));
        Assert.Empty(crmService.Records);
    }

    [Fact]
    public void EmptyCrmIdCreatesTypedAttribsAndCrmIdUpdates()
    {
        CrmService crmService = new CrmService();

        inbound.CrmTransaction(crmService, Records("contact", "<record crm_id=''>" + Attrib("nickname", "StringProperty", "bob") + Attrib("donotemail", "CrmBooleanProperty", "TRUE")
            + Attrib("numberofchildren", "CrmNumberProperty", "3") + Attrib("birthdate", "CrmDateTimeProperty", "Mon Dec 14 14:05:00 +0200 2026") + "</record>"));
        DynamicEntity contact = Assert.Single(crmService.Records);
        Assert.Equal("bob", contact["nickname"]);
        Assert.True(((CrmBoolean)contact["donotemail"]).Value);
        Assert.Equal(3, ((CrmNumber)contact["numberofchildren"]).Value);
        Assert.Equal("2026-12-14T12:05:00", ((CrmDateTime)contact["birthdate"]).Value);

        inbound.CrmTransaction(crmService, Records("contact", "<record crm_id='" + contact["contactid"] + "'>" + Attrib("nickname", "StringProperty", "robert")
            + Attrib("masterid", "LookupProperty", contact["contactid"].ToString()) + "</record>"));
        Assert.Equal("robert", Assert.Single(crmService.Records)["nickname"]);
        Assert.Equal("contact", ((Lookup)contact["masterid"]).type);
    }

    [Fact]
    public void LookupCreatesOnceThenFindsUpdatesAndLinks()
    {
        CrmService crmService = new CrmService();
        string Reply(string crmId, string text, string lastName)
        {
            return Records("meldaza_reply", "<record crm_id='" + crmId + "'>" + Attrib("meldaza_text", "StringProperty", text)
                + "<lookup crm_name='meldaza_contactid' entity_name='contact' search='nickname' search_key='bob' action='CreateIfAbsent'>"
                + "<attrib crm_name='nickname' crm_type='StringProperty' force_update='false'>bob</attrib>" + Attrib("lastname", "StringProperty", lastName) + "</lookup></record>");
        }

        inbound.CrmTransaction(crmService, Reply("", "first", "Smith"));
        inbound.CrmTransaction(crmService, Reply("", "second", "Jones"));
        DynamicEntity contact = Assert.Single(crmService.Records, r => r.Name == "contact");
        Assert.Equal("Jones", contact["lastname"]);
        DynamicEntity[] replies = crmService.Records.Where(r => r.Name == "meldaza_reply").ToArray();
        Assert.Equal(new[] { "first", "second" }, replies.Select(r => (string)r["meldaza_text"]));
        Assert.All(replies, r => Assert.Equal(contact["contactid"].ToString(), r["meldaza_contactid"].ToString()));

        // An update record with a lookup keeps its own key.
        inbound.CrmTransaction(crmService, Reply(replies[0]["meldaza_replyid"].ToString(), "first, edited", "Brown"));
        Assert.Equal("first, edited", replies[0]["meldaza_text"]);
        Assert.Equal(contact["contactid"].ToString(), replies[0]["meldaza_contactid"].ToString());
        Assert.Equal(3, crmService.Records.Count);

        Assert.Equal(Guid.Empty, inbound.CrmGuidLookup("contact", "nickname", "carol", new XElement("lookup"), crmService));
    }
}
