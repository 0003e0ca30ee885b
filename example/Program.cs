// Plays CRM's workflow service for one step run from the command line:
//   dotnet run --project example -- <Announce|GetReplies|GetUpdates> [Input=value ...]
// with TWITTER_URL pointing at the Twitter service. It prints ReturnStatus and every record the
// step wrote with its values.
using System;
using System.IO;
using System.Linq;
using System.Workflow.ComponentModel;
using ELRONEX.SocialNetworking;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.Workflow;

public static class Program
{
    public static void Main(string[] args)
    {
        CrmService crmService = CreateCrm();
        Activity step = (Activity)Activator.CreateInstance(typeof(Announce).Assembly.GetType("ELRONEX.SocialNetworking." + args[0], true));
        foreach (string input in args.Skip(1))
        {
            string[] pair = input.Split('=', 2);
            step.GetType().GetProperty(pair[0]).SetValue(step, pair[1]);
        }

        Console.WriteLine("ReturnStatus: " + Run(crmService, step));
        foreach (DynamicEntity record in crmService.Records.Where(r => r.Name != "elronex_integrationconfiguration"))
        {
            Console.WriteLine(record.Name);
            foreach (Property property in record.Properties)
            {
                Console.WriteLine("  " + property.Name + " = " + property.BoxedValue);
            }
        }
    }

    /// <summary>
    /// An in-memory CRM holding every file of src/Configuration as an
    /// elronex_integrationconfiguration record named after the file.
    /// </summary>
    public static CrmService CreateCrm()
    {
        CrmService crmService = new CrmService();
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "Configuration")))
        {
            DynamicEntity configuration = new DynamicEntity("elronex_integrationconfiguration");
            configuration["elronex_name"] = Path.GetFileNameWithoutExtension(file);
            configuration["elronex_configstring"] = File.ReadAllText(file);
            crmService.Create(configuration);
        }
        return crmService;
    }

    /// <summary>
    /// Creates the record the step runs on, a meldaza_announcement linked to a user account, runs
    /// the step on it and returns its ReturnStatus.
    /// </summary>
    public static string Run(CrmService crmService, Activity step)
    {
        Guid accountId = crmService.Create(new DynamicEntity("meldaza_useraccount"));
        DynamicEntity record = new DynamicEntity("meldaza_announcement");
        record["meldazauseraccountid"] = new Lookup { type = "meldaza_useraccount", Value = accountId };
        Guid recordId = crmService.Create(record);

        new ActivityExecutionContext(new WorkflowContext(crmService, record.Name, recordId)).ExecuteActivity(step);
        return (string)step.GetType().GetProperty("ReturnStatus").GetValue(step);
    }
}
