/*
 * Turns an XML batch of records into CRM create and update calls, and provides lookup helpers that
 * the workflow steps reuse. CrmTransaction checks the batch header and passes each record element
 * to CrmCreate when its crm_id is empty, or to CrmUpdate otherwise. Both walk the record's child
 * elements. They add attrib values to a DynamicEntity through BuildDynEntity and resolve lookup
 * elements through CrmGuidLookup. CrmGuidLookup may itself call CrmUpdate or CrmCreate before it
 * returns the Guid that gets stored. The class holds no fields, so the service is passed down on
 * every call.
 */
#region using

using System;
using System.Linq;

using Microsoft.Crm.Sdk;
using Microsoft.Crm.SdkTypeProxy;
using Microsoft.Crm.Workflow;
using System.Globalization;

using System.Xml.Linq;
using System.Collections.Generic;

using Microsoft.Crm.Sdk.Query;


#endregion using


namespace ELRONEX.Integration
{
    class inbound
    {
        private static CrmAuthenticationToken GetCrmAuthenticationToken(string organizationName)
        {
            CrmAuthenticationToken token = new CrmAuthenticationToken();
            token.AuthenticationType = 0;
            token.OrganizationName = organizationName;
            return token;
        }
        /// <summary>
        /// Returns false only when the root lacks source, crm_entity or source_object, and returns
        /// true otherwise, including for a batch with no record elements. Each record is written by
        /// its own Create or Update call. An exception thrown by a later record therefore leaves
        /// the earlier writes in place.
        /// </summary>
        public static bool CrmTransaction(ICrmService crmService, string xmlIn)
        {
            string crmEntityName = string.Empty;
            string source = string.Empty;
            string sourceObject = string.Empty;
            string hashValue = string.Empty;

            string returnStatus = string.Empty;
            Guid crmID = Guid.Empty;
            XDocument xdocIn = new XDocument();


            // Parse runs outside the try, so malformed XML throws XmlException to the caller
            // instead of giving false.
            xdocIn = XDocument.Parse(xmlIn);
            
            try
            {
                // A missing attribute makes Attribute return null, so .Value throws
                // NullReferenceException, which the catch turns into false.
                source = xdocIn.Root.Attribute("source").Value;
                crmEntityName = xdocIn.Root.Attribute("crm_entity").Value;
                sourceObject = xdocIn.Root.Attribute("source_object").Value;
            }
            catch (NullReferenceException)
            {
                return false;
            }
            
            IEnumerable<XElement> Records = from p in xdocIn.Root.Elements("record") select p;

            foreach (XElement Record in Records)
            {
                // A record without a crm_id attribute throws NullReferenceException here, outside
                // any catch. An empty value means create. Any other value must parse as a Guid in
                // CrmUpdate.
                if (Record.Attribute("crm_id").Value == "")
                {
                    //  Create a new record
                    CrmCreate(crmEntityName, Record, crmService);
                }
                else
                {
                    //  Update an existing record
                    CrmUpdate(crmEntityName, Record, crmService);
                }              
            }

            xdocIn = null;
            Records = null;
            return true;
        }
        /// <summary>
        /// Builds a new entity of crmEntityName from the record's children and returns the Guid
        /// that Create assigns. An attrib child needs crm_name and crm_type. A lookup child needs
        /// entity_name, search, search_key and crm_name, and its resolved Guid is stored as a
        /// LookupProperty typed with entity_name. A search child adds nothing. CrmGuidLookup also
        /// calls this method with a lookup element as the record.
        /// </summary>
        private static Guid CrmCreate(string crmEntityName, XElement CrmRecord, ICrmService crmService)
        {
            DynamicEntity crmEntity = new DynamicEntity(crmEntityName);
            Guid lookupCrmId = Guid.Empty;

            foreach (XElement CrmElement in CrmRecord.Elements())
            {
                if (CrmElement.Name == "attrib")
                {
                    crmEntity = BuildDynEntity(crmEntity, CrmElement.Attribute("crm_name").Value, CrmElement.Value, CrmElement.Attribute("crm_type").Value);
                }
                else if (CrmElement.Name == "lookup")
                {
                    //  CrmGuidLookup, but execute a create if lookup fails...
                    lookupCrmId = CrmGuidLookup(CrmElement.Attribute("entity_name").Value,
                        CrmElement.Attribute("search").Value, CrmElement.Attribute("search_key").Value,
                        CrmElement, crmService);
                    //  CrmLookup...
                    crmEntity = BuildDynEntity(crmEntity, CrmElement.Attribute("crm_name").Value, lookupCrmId.ToString(), "LookupProperty", CrmElement.Attribute("entity_name").Value);
                    break;
                }
                else if (CrmElement.Name == "search")
                {
                }
            }

            return crmService.Create(crmEntity);
        }
        /// <summary>
        /// Every lookup child is resolved here. Each attrib is built with crmEntityName as its
        /// lookup type, which only matters when its crm_type is LookupProperty. The crm_id
        /// attribute must hold a Guid string, otherwise the Guid constructor throws
        /// FormatException.
        /// </summary>
        private static void CrmUpdate(string crmEntityName, XElement CrmRecord, ICrmService crmService)
        {

            DynamicEntity crmEntity = new DynamicEntity(crmEntityName);
            Guid crmID = new Guid(CrmRecord.Attribute("crm_id").Value);
            Guid lookupCrmId = Guid.Empty;

            foreach (XElement CrmElement in CrmRecord.Elements())
            {
                if (CrmElement.Name == "attrib")
                {
                    crmEntity = BuildDynEntity(crmEntity, CrmElement.Attribute("crm_name").Value, CrmElement.Value, CrmElement.Attribute("crm_type").Value, crmEntityName);
                }
                else if (CrmElement.Name == "lookup")
                {
                    //  CrmGuidLookup, if do not find record, search attribute skip it?
                    lookupCrmId = CrmGuidLookup(CrmElement.Attribute("entity_name").Value,
                        CrmElement.Attribute("search").Value, CrmElement.Attribute("search_key").Value,
                        CrmElement, crmService);
                    //  CrmLookup...
                    crmEntity = BuildDynEntity(crmEntity, CrmElement.Attribute("crm_name").Value, lookupCrmId.ToString(), "LookupProperty", CrmElement.Attribute("entity_name").Value);
                }
                else if (CrmElement.Name == "search")
                {
                }
            }

            // The key goes under the entity name plus "id", so "account" gives "accountid", and
            // Update uses it to pick the record to change.
            crmEntity[crmEntityName + "id"] = new Key(crmID);

            crmService.Update(crmEntity);
        }
        /// <summary>
        /// Runs an equality query on one attribute and returns the first hit as a DynamicEntity,
        /// limited to the columns in cSet. Zero hits throw a plain Exception, and the workflow
        /// steps use that throw to fail their configuration stage. No sort is set, so when several
        /// records match, the server's order decides which one comes back.
        /// </summary>
        public static DynamicEntity CrmSearch(string crmEntityName, string searchAttribute, string searchKey, ColumnSet cSet, ICrmService crmService)
        {
            QueryByAttribute qba = new QueryByAttribute();
            qba.EntityName = crmEntityName;
            qba.Attributes = new string[] { searchAttribute };
            qba.Values = new object[] { searchKey };
            qba.ColumnSet = cSet;                     
            RetrieveMultipleRequest multipleRequest = new RetrieveMultipleRequest();
            multipleRequest.Query = qba;
            multipleRequest.ReturnDynamicEntities = true;
            RetrieveMultipleResponse multipleResponse = (RetrieveMultipleResponse)crmService.Execute(multipleRequest);
            if (multipleResponse.BusinessEntityCollection.BusinessEntities.Count == 0)
                throw new System.Exception("Search yielded 0 results");
            return multipleResponse.BusinessEntityCollection.BusinessEntities[0] as DynamicEntity;
        }
        /// <summary>
        /// Returns the Guid of the first crmEntityName record whose lookupAttribute equals
        /// lookupValue. On a hit it pushes the lookup's force_update attribs to that record. On a
        /// miss it creates a record from the lookup element when action is CreateIfAbsent.
        /// Otherwise it returns Guid.Empty, and both callers still store that value as the lookup.
        /// </summary>
        public static Guid CrmGuidLookup(string crmEntityName, string lookupAttribute, string lookupValue, XElement lookup, ICrmService crmService)
        {
            Guid lookupCrmId = Guid.Empty;
            QueryExpression guidQuery = new QueryExpression();
            guidQuery.EntityName = crmEntityName;
            // Only the primary key column is fetched, named as the entity plus "id" just as
            // CrmUpdate does. The Key cast below reads it back under the same name.
            ColumnSet cSet = new ColumnSet(crmEntityName + "id");
            guidQuery.ColumnSet = cSet;
            ConditionExpression eq = new ConditionExpression(lookupAttribute, ConditionOperator.Equal, lookupValue);
            FilterExpression filter = new FilterExpression();
            filter.Conditions.Add(eq);

            guidQuery.Criteria = filter;

            RetrieveMultipleRequest multipleRequest = new RetrieveMultipleRequest();
            multipleRequest.Query = guidQuery;
            multipleRequest.ReturnDynamicEntities = true;
            RetrieveMultipleResponse multipleResponse = (RetrieveMultipleResponse)crmService.Execute(multipleRequest);

            if (multipleResponse.BusinessEntityCollection.BusinessEntities.Count > 0)
            {
                DynamicEntity entity = multipleResponse.BusinessEntityCollection.BusinessEntities[0] as DynamicEntity;
                Key key = (Key)entity.Properties[crmEntityName + "id"];

                lookupCrmId = key.Value;

                // The built record carries the found Guid as crm_id plus only the attrib children
                // whose force_update is "true". Every attrib child therefore needs a force_update
                // attribute, or .Value throws. Update still runs when none qualify, and the entity
                // then holds only its key.
                XElement RecordUpdate = new XElement("record",
                    new XAttribute("crm_id", lookupCrmId.ToString()),
                        from c in lookup.Elements("attrib")
                        where c.Attribute("force_update").Value == "true"
                        select c);
                CrmUpdate(crmEntityName, RecordUpdate, crmService);

            }
            else
            {
                // The string cast gives null for a missing action attribute, so a lookup without
                // one falls to the else branch without throwing.
                if ((string)lookup.Attribute("action") == "CreateIfAbsent")
                {
                    // The lookup element itself is the record. Its attrib children become the new
                    // record's fields, and a nested lookup child is resolved through this same
                    // method.
                    lookupCrmId = CrmCreate(lookup.Attribute("entity_name").Value, lookup, crmService);
                }
                else
                {
                    lookupCrmId = Guid.Empty;
                    //  Do nothing...record not found.  Return null Guid.
                }
            }

            return lookupCrmId;
        }
        /// <summary>
        /// Uses the entity's own name as the lookup type, which only matters when CRMDataType is
        /// LookupProperty.
        /// </summary>
        private static DynamicEntity BuildDynEntity(DynamicEntity crmEntity, string CRMAttrName, string CRMAttrValue, string CRMDataType)
        {
            return BuildDynEntity(crmEntity, CRMAttrName, CRMAttrValue, CRMDataType, crmEntity.Name);
        }
        /// <summary>
        /// Appends one typed property to crmEntity and returns the same instance, which callers
        /// reassign. Conversion errors propagate to the caller. Convert.ToBoolean accepts only
        /// "true" or "false" in any letter case. Convert.ToInt32 throws on non-integers and on
        /// values outside Int32. The Guid constructor throws on a malformed id. Any other type name
        /// adds nothing and returns the entity unchanged.
        /// </summary>
        private static DynamicEntity BuildDynEntity(DynamicEntity crmEntity, string CRMAttrName, string CRMAttrValue, string CRMDataType, string CrmLookupEntity)
        {
            switch (CRMDataType)
            {
                //  StringProperty
                case "StringProperty":
                    StringProperty stringProp = new StringProperty();
                    stringProp.Value = CRMAttrValue;
                    stringProp.Name = CRMAttrName;
                    crmEntity.Properties.Add(stringProp);
                    break;
                //  CrmBooleanProperty
                case "CrmBooleanProperty":
                    CrmBooleanProperty booleanProp = new CrmBooleanProperty();
                    CrmBoolean booleanVal = new CrmBoolean();
                    booleanVal.Value = Convert.ToBoolean(CRMAttrValue);
                    booleanProp.Value = booleanVal;
                    booleanProp.Name = CRMAttrName;
                    crmEntity.Properties.Add(booleanProp);
                    break;
                //  CrmNumberProperty
                case "CrmNumberProperty":
                    CrmNumberProperty numberProp = new CrmNumberProperty();
                    CrmNumber numberVal = new CrmNumber();
                    numberVal.Value = Convert.ToInt32(CRMAttrValue);
                    numberProp.Value = numberVal;
                    numberProp.Name = CRMAttrName;
                    crmEntity.Properties.Add(numberProp);
                    break;
                //  CrmDateTimeProperty
                case "CrmDateTimeProperty":
                    CrmDateTimeProperty dateTimeProp = new CrmDateTimeProperty();
                    CrmDateTime dateTimeVal = new CrmDateTime();

                    // The text must match this pattern exactly, such as a weekday, month, day,
                    // 15:00:00, +0200 and a year. ParseExact yields local time, and
                    // ToUniversalTime brings it to UTC. The "s" format then writes the sortable
                    // form with 13:00:00 as the time. Any other shape throws FormatException.
                    DateTime parsedDate = DateTime.ParseExact(CRMAttrValue,
                        "ddd MMM dd HH:mm:ss zzz yyyy",
                        CultureInfo.InvariantCulture).ToUniversalTime();
                    dateTimeVal.Value = parsedDate.ToString("s");

                    dateTimeProp.Value = dateTimeVal;
                    dateTimeProp.Name = CRMAttrName;
                    crmEntity.Properties.Add(dateTimeProp);
                    break;
                case "LookupProperty":
                    LookupProperty LkupProp = new LookupProperty();
                    Lookup LkupVal = new Lookup();
                    LkupVal.type = CrmLookupEntity;
                    LkupVal.Value = new Guid(CRMAttrValue);
                    LkupProp.Name = CRMAttrName;
                    LkupProp.Value = LkupVal;
                    crmEntity.Properties.Add(LkupProp);
                    break;
                case "CrmMoney":
                    break;
                default:
                    break;
            }
            return crmEntity;
        }
    }
}
