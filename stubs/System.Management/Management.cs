// Stand-in for Windows' System.Management (WMI): only the members FennoNo calls. Queries are
// answered from the laptop's WMI repository file (Repository.cs), not from a live WMI service.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Management
{
    public class ManagementScope
    {
        internal readonly string Path;

        public ManagementScope(string path) { Path = path; }
    }

    public class ObjectQuery
    {
        internal readonly string QueryString;

        public ObjectQuery(string query) { QueryString = query; }
    }

    // The repository answers at once, so these only keep what the caller set.
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
        public bool ReturnImmediately { get; set; }
    }

    public class InvokeMethodOptions
    {
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly ManagementScope scope;
        readonly ObjectQuery query;

        /// <summary>
        /// options is ignored in this stub, unlike WMI, where Timeout and ReturnImmediately change
        /// how results arrive.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options)
        {
            this.scope = scope;
            this.query = query;
        }

        public ManagementObjectCollection Get()
        {
            var space = Repository.Load(scope.Path);
            var q = Wql.Parse(query.QueryString);
            return new ManagementObjectCollection(space.Where(i => q.Matches(i))
                .Select(i => new ManagementObject(i, space, q.Select(i))));
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        readonly List<ManagementBaseObject> items;

        internal ManagementObjectCollection(IEnumerable<ManagementBaseObject> items) { this.items = items.ToList(); }

        public IEnumerator GetEnumerator() { return items.GetEnumerator(); }
    }

    public class ManagementBaseObject
    {
        internal readonly Dictionary<string, object> Properties;

        internal ManagementBaseObject(Dictionary<string, object> properties) { Properties = properties; }

        // Like WMI, reading a property the object doesn't have throws.
        public object this[string propertyName]
        {
            get
            {
                object v;
                // A missing property throws ArgumentException here, where WMI throws
                // ManagementException.
                if (!Properties.TryGetValue(propertyName, out v)) throw new ArgumentException("Not found: " + propertyName);
                return v;
            }
            // Setting a property the object lacks adds it here, where WMI throws.
            set { Properties[propertyName] = value; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        readonly Instance source;
        readonly List<Instance> space;

        internal ManagementObject(Instance source, List<Instance> space, Dictionary<string, object> properties)
            : base(properties)
        {
            this.source = source;
            this.space = space;
        }

        /// <summary>
        /// The instances of relatedClass that an association instance (one with reference
        /// properties) ties to this one.
        /// </summary>
        public ManagementObjectCollection GetRelated(string relatedClass)
        {
            var related = new List<ManagementBaseObject>();
            foreach (var assoc in space.Where(a => a.Refs.Contains(source.Id)))
                foreach (var id in assoc.Refs.Where(r => r != source.Id))
                    related.AddRange(space.Where(i => i.Id == id && Wql.Same(i.Class, relatedClass))
                        .Select(i => new ManagementObject(i, space, i.Copy())));
            return new ManagementObjectCollection(related);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            // Returns an empty bag for any method, so any parameter can be set, unlike WMI, which
            // gives only the method's declared in-parameters.
            return new ManagementBaseObject(Wql.Bag());
        }

        /// <summary>
        /// Win32_PnPEntity.GetDeviceProperties: one Win32_PnPDeviceProperty object per requested
        /// key, with Data only when the device has that property.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            // Any other class or method throws NotSupportedException here, where WMI runs any
            // method the class defines.
            if (!Wql.Same(source.Class, "Win32_PnPEntity") || !Wql.Same(methodName, "GetDeviceProperties"))
                throw new NotSupportedException(source.Class + "." + methodName);
            string device = source.Properties["DeviceID"] as string;
            var result = new List<ManagementBaseObject>();
            foreach (string key in (string[])inParameters["devicePropertyKeys"])
            {
                var found = space.FirstOrDefault(i => i.Class.StartsWith("Win32_PnPDeviceProperty", StringComparison.OrdinalIgnoreCase)
                    && Wql.Same(i.Properties["DeviceID"] as string, device) && Wql.Same(i.Properties["KeyName"] as string, key));
                var p = found != null ? found.Copy() : Wql.Bag();
                p["DeviceID"] = device;
                p["KeyName"] = key;
                result.Add(new ManagementBaseObject(p));
            }
            var outParameters = Wql.Bag();
            outParameters["deviceProperties"] = result.ToArray();
            outParameters["ReturnValue"] = 0u;
            return new ManagementBaseObject(outParameters);
        }
    }
}
