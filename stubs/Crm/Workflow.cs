// Stand-in for CRM 4.0's workflow types (Microsoft.Crm.Workflow) and WF 3's
// System.Workflow.ComponentModel, with the part of CRM's asynchronous service that runs one step:
// a workflow context on the in-memory CRM, served to the step through its execution context.
using System;
using System.Collections.Generic;
using System.Workflow.ComponentModel;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;

namespace Microsoft.Crm.Workflow
{
    public interface IContextService
    {
        IWorkflowContext Context { get; }
    }

    public interface IWorkflowContext
    {
        Guid PrimaryEntityId { get; }
        DynamicEntity PrimaryEntityImage { get; }
        ICrmService CreateCrmService();
    }

    /// <summary>
    /// The record a step runs on, in the in-memory CRM, and the service that hands it to the step.
    /// </summary>
    public class WorkflowContext : IWorkflowContext, IContextService
    {
        private readonly CrmService crmService;
        private readonly string primaryEntityName;

        public WorkflowContext(CrmService crmService, string primaryEntityName, Guid primaryEntityId)
        {
            this.crmService = crmService;
            this.primaryEntityName = primaryEntityName;
            PrimaryEntityId = primaryEntityId;
        }

        public Guid PrimaryEntityId { get; private set; }
        public DynamicEntity PrimaryEntityImage { get { return crmService.Find(primaryEntityName, PrimaryEntityId); } }
        public IWorkflowContext Context { get { return this; } }

        public ICrmService CreateCrmService()
        {
            return crmService;
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class CrmWorkflowActivityAttribute : Attribute
    {
        public CrmWorkflowActivityAttribute(string name, string group)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CrmInputAttribute : Attribute
    {
        public CrmInputAttribute(string name)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CrmOutputAttribute : Attribute
    {
        public CrmOutputAttribute(string name)
        {
        }
    }
}

namespace System.Workflow.ComponentModel
{
    public enum ActivityExecutionStatus
    {
        Closed
    }

    public class DependencyProperty
    {
        public string Name { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType)
        {
            return new DependencyProperty { Name = name };
        }
    }

    public class Activity
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dependencyProperty)
        {
            object value;
            values.TryGetValue(dependencyProperty, out value);
            return value;
        }

        public void SetValue(DependencyProperty dependencyProperty, object value)
        {
            values[dependencyProperty] = value;
        }

        protected internal virtual ActivityExecutionStatus Execute(ActivityExecutionContext executionContext)
        {
            return ActivityExecutionStatus.Closed;
        }
    }

    /// <summary>
    /// Serves the services it is given to the step it runs, as the workflow runtime does.
    /// </summary>
    public class ActivityExecutionContext : IServiceProvider
    {
        private readonly object[] services;

        public ActivityExecutionContext(params object[] services)
        {
            this.services = services;
        }

        public object GetService(Type serviceType)
        {
            return Array.Find(services, serviceType.IsInstanceOfType);
        }

        public ActivityExecutionStatus ExecuteActivity(Activity activity)
        {
            return activity.Execute(this);
        }
    }
}
