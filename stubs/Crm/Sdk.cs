// Stand-in for the CRM 4.0 SDK's Microsoft.Crm.Sdk namespace: only the types and members that the
// workflow assembly calls, with property values held in memory.
using System;
using System.Collections.Generic;

namespace Microsoft.Crm.Sdk
{
    public class CrmAuthenticationToken
    {
        public int AuthenticationType;
        public string OrganizationName;
    }

    public interface ICrmService
    {
        Guid Create(BusinessEntity entity);
        void Update(BusinessEntity entity);
        Response Execute(Request request);
    }

    public abstract class Request
    {
    }

    public abstract class Response
    {
    }

    public abstract class BusinessEntity
    {
    }

    public class BusinessEntityCollection
    {
        public List<BusinessEntity> BusinessEntities = new List<BusinessEntity>();
    }

    public class DynamicEntity : BusinessEntity
    {
        public string Name;
        public PropertyCollection Properties = new PropertyCollection();

        public DynamicEntity(string name)
        {
            Name = name;
        }

        /// <summary>
        /// Gives the value of the named property, and sets a string, Key or Lookup as one.
        /// </summary>
        public object this[string name]
        {
            get { return Properties[name]; }
            set { Properties.Add(value is Key ? new KeyProperty(name, (Key)value) : value is Lookup ? new LookupProperty { Name = name, Value = (Lookup)value } : (Property)new StringProperty { Name = name, Value = (string)value }); }
        }
    }

    /// <summary>
    /// The properties of an entity by name; a property added under a name already held replaces it.
    /// </summary>
    public class PropertyCollection : IEnumerable<Property>
    {
        private readonly Dictionary<string, Property> properties = new Dictionary<string, Property>();

        public void Add(Property property)
        {
            properties[property.Name] = property;
        }

        public bool Contains(string name)
        {
            return properties.ContainsKey(name);
        }

        /// <summary>
        /// The value of the named property, e.g. the string of a StringProperty or the Key of a
        /// KeyProperty.
        /// </summary>
        public object this[string name]
        {
            get { return properties[name].BoxedValue; }
        }

        public IEnumerator<Property> GetEnumerator()
        {
            return properties.Values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public abstract class Property
    {
        public string Name;
        public abstract object BoxedValue { get; }
    }

    /// <summary>
    /// A property whose value is one T; each typed property of the SDK is one of these.
    /// </summary>
    public abstract class Property<T> : Property
    {
        public T Value;
        public override object BoxedValue { get { return Value; } }
    }

    public class StringProperty : Property<string>
    {
    }

    public class CrmBoolean
    {
        public bool Value;
        public override string ToString() { return Value.ToString(); }
    }

    public class CrmBooleanProperty : Property<CrmBoolean>
    {
    }

    public class CrmNumber
    {
        public int Value;
        public override string ToString() { return Value.ToString(); }
    }

    public class CrmNumberProperty : Property<CrmNumber>
    {
    }

    public class CrmDateTime
    {
        public string Value;
        public override string ToString() { return Value; }
    }

    public class CrmDateTimeProperty : Property<CrmDateTime>
    {
    }

    public class Lookup
    {
        public string type;
        public Guid Value;
        public override string ToString() { return Value.ToString(); }
    }

    public class LookupProperty : Property<Lookup>
    {
    }

    public class Key
    {
        public Guid Value;

        public Key(Guid value)
        {
            Value = value;
        }

        public override string ToString() { return Value.ToString(); }
    }

    public class KeyProperty : Property<Key>
    {
        public KeyProperty(string name, Key value)
        {
            Name = name;
            Value = value;
        }
    }
}
