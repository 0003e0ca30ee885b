// Stand-in for the CRM server: an in-memory ICrmService that creates, updates and queries records
// the way the workflow assembly calls it.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Crm.Sdk;
using Microsoft.Crm.Sdk.Query;

namespace Microsoft.Crm.SdkTypeProxy
{
    public class CrmService : ICrmService
    {
        /// <summary>
        /// Every record held, in the order created; each carries its Key under "&lt;entity&gt;id".
        /// </summary>
        public List<DynamicEntity> Records = new List<DynamicEntity>();

        public Guid Create(BusinessEntity entity)
        {
            DynamicEntity given = (DynamicEntity)entity;
            DynamicEntity record = new DynamicEntity(given.Name);
            foreach (Property property in given.Properties)
            {
                record.Properties.Add(property);
            }
            Guid id = Guid.NewGuid();
            record[given.Name + "id"] = new Key(id);
            Records.Add(record);
            return id;
        }

        public void Update(BusinessEntity entity)
        {
            DynamicEntity given = (DynamicEntity)entity;
            Key key = (Key)given.Properties[given.Name + "id"];
            DynamicEntity record = Find(given.Name, key.Value);
            if (record == null)
            {
                throw new InvalidOperationException(given.Name + " " + key + " does not exist");
            }
            foreach (Property property in given.Properties)
            {
                record.Properties.Add(property);
            }
        }

        public DynamicEntity Find(string entityName, Guid id)
        {
            return Records.FirstOrDefault(r => r.Name == entityName && Convert.ToString(r.Properties[entityName + "id"]) == id.ToString());
        }

        /// <summary>
        /// Answers a RetrieveMultipleRequest whose query is a QueryByAttribute or a QueryExpression
        /// of Equal conditions, comparing values as text (a Key's or Lookup's Guid), with copies that
        /// hold only the ColumnSet's columns.
        /// </summary>
        public Response Execute(Request request)
        {
            // Only a RetrieveMultipleRequest is handled here; any other request fails this cast
            // with InvalidCastException, unlike the CRM service, which serves many request types.
            QueryBase query = ((RetrieveMultipleRequest)request).Query;
            List<KeyValuePair<string, object>> conditions = new List<KeyValuePair<string, object>>();
            if (query is QueryByAttribute)
            {
                QueryByAttribute byAttribute = (QueryByAttribute)query;
                for (int i = 0; i < byAttribute.Attributes.Length; i++)
                {
                    conditions.Add(new KeyValuePair<string, object>(byAttribute.Attributes[i], byAttribute.Values[i]));
                }
            }
            else
            {
                // Each condition is matched as equality whatever its Operator, unlike CRM, which
                // applies the ConditionExpression's operator.
                foreach (ConditionExpression condition in ((QueryExpression)query).Criteria.Conditions)
                {
                    conditions.Add(new KeyValuePair<string, object>(condition.AttributeName, condition.Value));
                }
            }

            RetrieveMultipleResponse response = new RetrieveMultipleResponse();
            foreach (DynamicEntity record in Records)
            {
                if (record.Name == query.EntityName && conditions.All(c => record.Properties.Contains(c.Key) && string.Equals(Convert.ToString(record.Properties[c.Key]), Convert.ToString(c.Value), StringComparison.OrdinalIgnoreCase)))
                {
                    DynamicEntity copy = new DynamicEntity(record.Name);
                    foreach (Property property in record.Properties.Where(p => query.ColumnSet.Attributes.Contains(p.Name)))
                    {
                        copy.Properties.Add(property);
                    }
                    response.BusinessEntityCollection.BusinessEntities.Add(copy);
                }
            }
            return response;
        }
    }
}
