// Stand-in for the CRM 4.0 SDK's query types (Microsoft.Crm.Sdk.Query) and the retrieve messages
// (Microsoft.Crm.SdkTypeProxy): only the members that the workflow assembly calls.
using System.Collections.Generic;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.Sdk.Query
{
    public abstract class QueryBase
    {
        public string EntityName;
        public ColumnSet ColumnSet;
    }

    public class QueryByAttribute : QueryBase
    {
        public string[] Attributes;
        public object[] Values;
    }

    public class QueryExpression : QueryBase
    {
        public FilterExpression Criteria;
    }

    public class ColumnSet
    {
        public string[] Attributes;

        public ColumnSet(params string[] attributes)
        {
            Attributes = attributes;
        }
    }

    public enum ConditionOperator
    {
        Equal
    }

    public class ConditionExpression
    {
        public string AttributeName;
        public ConditionOperator Operator;
        public object Value;

        public ConditionExpression(string attributeName, ConditionOperator conditionOperator, object value)
        {
            AttributeName = attributeName;
            Operator = conditionOperator;
            Value = value;
        }
    }

    public class FilterExpression
    {
        public List<ConditionExpression> Conditions = new List<ConditionExpression>();
    }
}

namespace Microsoft.Crm.SdkTypeProxy
{
    public class RetrieveMultipleRequest : Request
    {
        public QueryBase Query;
        public bool ReturnDynamicEntities;
    }

    public class RetrieveMultipleResponse : Response
    {
        public BusinessEntityCollection BusinessEntityCollection = new BusinessEntityCollection();
    }
}
