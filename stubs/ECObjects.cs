// Stands in for Bentley ECObjects (EC schemas, classes, properties and property values) and the EC query
// type of Bentley.EC.Persistence.Query, as the item type (DgnEC) stand-in uses them. Schemas and classes
// are built by the host stand-in from a file's item type libraries; queries select classes only.
using System.Collections.Generic;
using System.Linq;
using Bentley.ECObjects.Schema;

namespace Bentley.ECObjects.Schema
{
    public enum SchemaMatchType
    {
        LatestCompatible
    }

    public interface IECType
    {
    }

    public interface IECProperty
    {
        string Name { get; }
        string DisplayLabel { get; }
        IECType Type { get; }
    }

    public interface IECClass
    {
        string Name { get; }
        string DisplayLabel { get; }
        IECSchema Schema { get; }
    }

    public interface IECSchema
    {
        string Name { get; }
        IECClass[] GetClasses();
    }

    internal class ECType : IECType
    {
        internal static readonly ECType String = new ECType();
    }

    internal class ECProperty : IECProperty
    {
        internal ECProperty(string name, string displayLabel)
        {
            Name = name;
            DisplayLabel = displayLabel;
        }

        public string Name { get; }
        public string DisplayLabel { get; }
        public IECType Type => ECType.String;
    }

    internal class ECClass : IECClass
    {
        internal ECClass(IECSchema schema, string name, string displayLabel, IEnumerable<ECProperty> properties)
        {
            Schema = schema;
            Name = name;
            DisplayLabel = displayLabel;
            Properties = properties.ToList();
        }

        public string Name { get; }
        public string DisplayLabel { get; }
        public IECSchema Schema { get; }
        internal List<ECProperty> Properties { get; }
    }

    internal class ECSchema : IECSchema
    {
        internal ECSchema(string name)
        {
            Name = name;
        }

        public string Name { get; }
        internal List<ECClass> Classes { get; } = new List<ECClass>();

        public IECClass[] GetClasses()
        {
            return Classes.ToArray();
        }
    }
}

namespace Bentley.ECObjects.Instance
{
    public interface IECPropertyValue
    {
        string StringValue { get; set; }
        IECProperty Property { get; }
        IECType Type { get; }
        bool TryGetDoubleValue(out double value);
    }
}

namespace Bentley.EC.Persistence.Query
{
    public class SelectCriteria
    {
        public bool SelectAllProperties { get; set; }
    }

    /// <summary>Selects the instances of the given classes (matched by schema and class name).</summary>
    public class ECQuery
    {
        public ECQuery(params IECClass[] classes)
        {
            SearchClasses = new List<IECClass>(classes);
        }

        public List<IECClass> SearchClasses { get; }
        public SelectCriteria SelectClause { get; } = new SelectCriteria();
    }
}
