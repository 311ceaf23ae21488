// Stands in for MicroStation's item types: Bentley.DgnPlatformNET.DgnEC (DgnECManager, instances, scopes)
// and the item type library API of Bentley.DgnPlatformNET (ItemTypeLibrary, ItemType, CustomProperty,
// CustomItemHost). An element holds its item type instances (DgnECInstance, public so that tests can
// attach one); a file holds its written item type libraries and its DgnFileProperties instance (Title,
// Comments). The schema "DgnCustomItemTypes_<library>" is built from the file's library, one class per
// item type. Queries hand out copies; WriteChanges puts a copy's values back. The host type, the process
// flags and the schema version are accepted but not modelled: a file scope searches all its models.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Bentley.DgnPlatformNET.DgnEC;
using Bentley.DgnPlatformNET.Elements;
using Bentley.EC.Persistence.Query;
using Bentley.ECObjects.Instance;
using Bentley.ECObjects.Schema;

namespace Bentley.DgnPlatformNET
{
    public class ItemTypeLibrary
    {
        private readonly DgnFile file;
        private readonly List<ItemType> itemTypes = new List<ItemType>();

        /// <summary>A new library for file; it is stored there by Write.</summary>
        public ItemTypeLibrary(string name, DgnFile file, bool isTransient)
        {
            Name = name;
            this.file = file;
        }

        public string Name { get; }
        public IEnumerable<ItemType> ItemTypes => itemTypes.ToList();

        public static ItemTypeLibrary FindByName(string name, DgnFile file)
        {
            return file?.itemTypeLibraries.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ItemType AddItemType(string name)
        {
            if (GetItemTypeByName(name) != null)
            {
                return null;
            }
            ItemType itemType = new ItemType(this, name);
            itemTypes.Add(itemType);
            return itemType;
        }

        public ItemType GetItemTypeByName(string name)
        {
            return itemTypes.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ItemTypeLibrary CloneForFile(DgnFile destination, bool preserveIds)
        {
            ItemTypeLibrary copy = new ItemTypeLibrary(Name, destination, false);
            foreach (ItemType itemType in itemTypes)
            {
                ItemType typeCopy = copy.AddItemType(itemType.Name);
                typeCopy.Label = itemType.Label;
                foreach (CustomProperty property in itemType)
                {
                    typeCopy.AddProperty(property.Name).Label = property.Label;
                }
            }
            return copy;
        }

        /// <summary>Stores the library in its file, replacing one of the same name.</summary>
        public bool Write()
        {
            if (file.IsReadOnly)
            {
                return false;
            }
            file.itemTypeLibraries.RemoveAll(l => string.Equals(l.Name, Name, StringComparison.OrdinalIgnoreCase));
            file.itemTypeLibraries.Add(this);
            return true;
        }

        internal ECSchema ToSchema()
        {
            ECSchema schema = new ECSchema("DgnCustomItemTypes_" + Name);
            foreach (ItemType itemType in itemTypes)
            {
                schema.Classes.Add(new ECClass(schema, itemType.Name, itemType.Label,
                    itemType.Select(p => new ECProperty(p.Name, p.Label))));
            }
            return schema;
        }
    }

    public class ItemType : IEnumerable<CustomProperty>
    {
        private readonly List<CustomProperty> properties = new List<CustomProperty>();

        internal ItemType(ItemTypeLibrary library, string name)
        {
            Library = library;
            Name = name;
            Label = name;
        }

        internal ItemTypeLibrary Library { get; }
        public string Name { get; }
        public string Label { get; set; }

        public CustomProperty AddProperty(string name)
        {
            if (properties.Any(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                return null;
            }
            CustomProperty property = new CustomProperty(name);
            properties.Add(property);
            return property;
        }

        public IEnumerator<CustomProperty> GetEnumerator()
        {
            return properties.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class CustomProperty
    {
        internal CustomProperty(string name)
        {
            Name = name;
            Label = name;
        }

        public string Name { get; }
        public string Label { get; set; }
    }

    public class CustomItemHost
    {
        private readonly Element element;

        public CustomItemHost(Element element, bool scheduleChanges)
        {
            this.element = element;
        }

        public IEnumerable<IDgnECInstance> CustomItems => element.customItems.Select(i => i.Read()).ToList();

        public IDgnECInstance GetCustomItem(string libraryName, string itemTypeName)
        {
            return element.customItems.FirstOrDefault(i => i.IsOf(libraryName, itemTypeName))?.Read();
        }
    }
}

namespace Bentley.DgnPlatformNET.DgnEC
{
    [Flags]
    public enum ECQueryProcessFlags
    {
        SearchAllClasses = 1,
        SearchAllExtrinsic = 2,
        SearchAllIntrinsic = 4,
        DontIncludeDisplayLabel = 8,
        DontIncludeTypeName = 16,
        DontResolveEnumerators = 32
    }

    [Flags]
    public enum DgnECHostType
    {
        File = 1,
        Model = 2,
        Element = 4,
        All = File | Model | Element
    }

    public interface IDgnECInstance : IEnumerable<IECPropertyValue>
    {
        IECClass ClassDefinition { get; }
        string InstanceId { get; }
        DgnModel Model { get; }
        Element Element { get; }
        DgnModelRef ModelRef { get; }
        IECPropertyValue GetPropertyValue(string accessString);
        void SetAsString(string accessString, string value);
        string GetAsString(string accessString);
        StatusInt WriteChanges();
    }

    public class DgnECInstance : IDgnECInstance
    {
        private static readonly ECClass filePropertiesClass = FilePropertiesClass();

        private readonly DgnECInstance stored;
        private readonly ItemType itemType;
        private readonly DgnFile file;
        private readonly Dictionary<string, string> values;

        /// <summary>Attaches an instance of itemType to element, with empty values.</summary>
        public DgnECInstance(Element element, ItemType itemType)
        {
            Element = element;
            this.itemType = itemType;
            values = new Dictionary<string, string>();
            ModelRef = new DgnModelRef();
            element.customItems.Add(this);
        }

        private DgnECInstance(DgnFile file)
        {
            this.file = file;
            values = new Dictionary<string, string>();
            ModelRef = new DgnModelRef();
        }

        private DgnECInstance(DgnECInstance stored)
        {
            this.stored = stored;
            Element = stored.Element;
            itemType = stored.itemType;
            file = stored.file;
            ModelRef = stored.ModelRef;
            values = new Dictionary<string, string>(stored.values);
        }

        public Element Element { get; }
        public DgnModel Model => Element?.DgnModel;
        private DgnFile File => Model?.GetDgnFile() ?? file;
        public DgnModelRef ModelRef { get; }
        public string InstanceId => Element == null ? filePropertiesClass.Name : ((long)Element.ElementId).ToString("X") + ":" + itemType.Name;

        /// <summary>The item type as the instance's file now defines it (else as it was applied).</summary>
        public IECClass ClassDefinition
        {
            get
            {
                if (itemType == null)
                {
                    return filePropertiesClass;
                }
                ItemType current = ItemTypeLibrary.FindByName(itemType.Library.Name, File)?.GetItemTypeByName(itemType.Name) ?? itemType;
                return current.Library.ToSchema().Classes.First(c => c.Name == current.Name);
            }
        }

        internal static DgnECInstance CreateFileProperties(DgnFile file)
        {
            return new DgnECInstance(file);
        }

        private static ECClass FilePropertiesClass()
        {
            return new ECClass(new ECSchema("DgnFileSchema"), "DgnFileProperties", "Design File Properties",
                new[] { new ECProperty("Title", "Title"), new ECProperty("Comments", "Comments") });
        }

        internal DgnECInstance Read()
        {
            return new DgnECInstance(this);
        }

        internal void CopyTo(Element element)
        {
            DgnECInstance copy = new DgnECInstance(element, itemType);
            foreach (KeyValuePair<string, string> value in values)
            {
                copy.values[value.Key] = value.Value;
            }
        }

        internal bool IsOf(string libraryName, string itemTypeName)
        {
            return itemType != null
                && string.Equals(itemType.Library.Name, libraryName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(itemType.Name, itemTypeName, StringComparison.OrdinalIgnoreCase);
        }

        public IECPropertyValue GetPropertyValue(string accessString)
        {
            ECProperty property = ((ECClass)ClassDefinition).Properties.FirstOrDefault(p => p.Name == accessString);
            return property == null ? null : new PropertyValue(values, property);
        }

        public void SetAsString(string accessString, string value)
        {
            Existing(accessString).StringValue = value;
        }

        public string GetAsString(string accessString)
        {
            return Existing(accessString).StringValue;
        }

        private IECPropertyValue Existing(string accessString)
        {
            IECPropertyValue value = GetPropertyValue(accessString);
            if (value == null)
            {
                throw new ArgumentException("No property " + accessString + " in " + ClassDefinition.Name);
            }
            return value;
        }

        public StatusInt WriteChanges()
        {
            if (File == null || File.IsReadOnly)
            {
                return StatusInt.Error;
            }
            if (stored != null)
            {
                stored.values.Clear();
                foreach (KeyValuePair<string, string> value in values)
                {
                    stored.values[value.Key] = value.Value;
                }
            }
            return StatusInt.Success;
        }

        public IEnumerator<IECPropertyValue> GetEnumerator()
        {
            return ((ECClass)ClassDefinition).Properties.Select(p => (IECPropertyValue)new PropertyValue(values, p)).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        private class PropertyValue : IECPropertyValue
        {
            private readonly Dictionary<string, string> values;

            internal PropertyValue(Dictionary<string, string> values, IECProperty property)
            {
                this.values = values;
                Property = property;
            }

            public IECProperty Property { get; }
            public IECType Type => Property.Type;

            public string StringValue
            {
                get
                {
                    string value;
                    return values.TryGetValue(Property.Name, out value) ? value : "";
                }
                set
                {
                    values[Property.Name] = value ?? "";
                }
            }

            public bool TryGetDoubleValue(out double value)
            {
                return double.TryParse(StringValue, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            }
        }
    }

    public class DgnECInstanceCollection : IEnumerable<IDgnECInstance>
    {
        private readonly List<IDgnECInstance> instances;

        internal DgnECInstanceCollection(List<IDgnECInstance> instances)
        {
            this.instances = instances;
        }

        public IEnumerator<IDgnECInstance> GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class FindInstancesScopeOption
    {
        public FindInstancesScopeOption(DgnECHostType hostType, bool searchPublicChildren)
        {
            SearchPublicChildren = searchPublicChildren;
        }

        public bool SearchPublicChildren { get; set; }
    }

    public class FindInstancesScope
    {
        private FindInstancesScope(DgnFile file, FindInstancesScopeOption option)
        {
            File = file;
            Option = option;
        }

        internal DgnFile File { get; }
        internal FindInstancesScopeOption Option { get; }

        public static FindInstancesScope CreateScope(DgnFile file, FindInstancesScopeOption option)
        {
            return new FindInstancesScope(file, option);
        }
    }

    public class DgnECManager
    {
        public static DgnECManager Manager { get; } = new DgnECManager();

        public IEnumerable<IDgnECInstance> GetFileProperties(DgnFile file, ECQueryProcessFlags flags)
        {
            return new IDgnECInstance[] { file.fileProperties.Read() };
        }

        public IECSchema LocateSchemaInScope(FindInstancesScope scope, string schemaName, int majorVersion, int minorVersion, SchemaMatchType matchType)
        {
            return scope.File.itemTypeLibraries.Select(l => l.ToSchema())
                .FirstOrDefault(s => string.Equals(s.Name, schemaName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The instances of the query's classes on the elements of the scope's file (and on the
        /// cells' children when the option says so).</summary>
        public DgnECInstanceCollection FindInstances(FindInstancesScope scope, ECQuery query)
        {
            List<IDgnECInstance> found = new List<IDgnECInstance>();
            foreach (DgnModel model in scope.File.models)
            {
                foreach (Element element in model.elements)
                {
                    Collect(element, scope.Option.SearchPublicChildren, query, found);
                }
            }
            return new DgnECInstanceCollection(found);
        }

        private static void Collect(Element element, bool searchChildren, ECQuery query, List<IDgnECInstance> found)
        {
            foreach (DgnECInstance instance in element.customItems)
            {
                IECClass instanceClass = instance.ClassDefinition;
                if (query.SearchClasses.Any(c => c.Name == instanceClass.Name
                    && string.Equals(c.Schema.Name, instanceClass.Schema.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    found.Add(instance.Read());
                }
            }
            if (searchChildren)
            {
                element.children.ForEach(c => Collect(c, true, query, found));
            }
        }
    }
}
