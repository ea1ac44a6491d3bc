// Part of the System.Management stand-in: reads the laptop's WMI repository file and answers
// the WQL that FennoNo sends (a property list, FROM a class, WHERE with =, AND, IS NOT NULL).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace System.Management
{
    /// <summary>One stored instance: its class, its id for references, and its properties.</summary>
    internal sealed class Instance
    {
        public string Class;
        public string Id;
        public Dictionary<string, object> Properties = Wql.Bag();
        public List<string> Refs = new List<string>();

        public Dictionary<string, object> Copy() { return new Dictionary<string, object>(Properties, StringComparer.OrdinalIgnoreCase); }
    }

    internal static class Repository
    {
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>
        {
            { "string", typeof(string) }, { "datetime", typeof(string) }, { "reference", typeof(string) },
            { "boolean", typeof(bool) }, { "uint8", typeof(byte) }, { "sint8", typeof(sbyte) },
            { "uint16", typeof(ushort) }, { "sint16", typeof(short) }, { "uint32", typeof(uint) },
            { "sint32", typeof(int) }, { "uint64", typeof(ulong) }, { "sint64", typeof(long) },
            { "real32", typeof(float) }, { "real64", typeof(double) }
        };

        /// <summary>
        /// The instances of one namespace, read anew from LAPTOP_DIR/wmi.xml (the launcher sets
        /// LAPTOP_DIR) so that a changed file answers the next query.
        /// </summary>
        public static List<Instance> Load(string ns)
        {
            var doc = new XmlDocument();
            doc.Load(Path.Combine(Environment.GetEnvironmentVariable("LAPTOP_DIR") ?? ".", "wmi.xml"));
            var space = doc.DocumentElement.ChildNodes.OfType<XmlElement>()
                .FirstOrDefault(n => n.Name == "namespace" && Wql.Same(n.GetAttribute("name"), ns));
            // An unknown namespace throws ArgumentException here, where WMI throws
            // ManagementException.
            if (space == null) throw new ArgumentException("Invalid namespace " + ns);
            return space.ChildNodes.OfType<XmlElement>().Select(Read).ToList();
        }

        static Instance Read(XmlElement e)
        {
            var i = new Instance { Class = e.GetAttribute("class"), Id = e.GetAttribute("id") };
            foreach (XmlElement p in e.ChildNodes.OfType<XmlElement>())
            {
                i.Properties[p.GetAttribute("name")] = Value(p);
                if (p.GetAttribute("type") == "reference") i.Refs.Add(p.InnerText);
            }
            return i;
        }

        // A property with no text and no items is null. Arrays hold <value> or <object> items.
        static object Value(XmlElement p)
        {
            string type = p.GetAttribute("type");
            var items = p.ChildNodes.OfType<XmlElement>().ToList();
            if (items.Count == 0 && p.InnerText.Length == 0) return null;
            if (type == "object") return Embedded(items[0]);
            if (type == "object[]") return items.Select(Embedded).ToArray();
            if (!type.EndsWith("[]")) return Convert.ChangeType(p.InnerText, Types[type], CultureInfo.InvariantCulture);
            var array = Array.CreateInstance(Types[type.Substring(0, type.Length - 2)], items.Count);
            for (int k = 0; k < items.Count; k++)
                array.SetValue(Convert.ChangeType(items[k].InnerText, array.GetType().GetElementType(), CultureInfo.InvariantCulture), k);
            return array;
        }

        static ManagementBaseObject Embedded(XmlElement o) { return new ManagementBaseObject(Read(o).Properties); }
    }

    /// <summary>A parsed WQL SELECT.</summary>
    internal sealed class Wql
    {
        static readonly Regex Token = new Regex(
            "\\s*(?:(?<str>'(?:[^'\\\\]|\\\\.)*'|\"(?:[^\"\\\\]|\\\\.)*\")|(?<num>-?\\d+(?:\\.\\d+)?)|(?<word>[A-Za-z_]\\w*)|(?<sym>[=,*]))");

        string[] properties;
        string className;
        readonly List<Func<Instance, bool>> conditions = new List<Func<Instance, bool>>();

        public static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        public static Dictionary<string, object> Bag() { return new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); }

        /// <summary>
        /// Only SELECT of * or a property list, FROM one class, and WHERE terms joined by AND with
        /// = or IS NOT NULL are parsed. OR, comparisons such as &lt; or LIKE, and ASSOCIATORS OF
        /// are valid WQL but throw ArgumentException here.
        /// </summary>
        public static Wql Parse(string text)
        {
            var tokens = new List<Match>();
            int at = 0;
            for (Match m = Token.Match(text); m.Success && m.Index == at && m.Length > 0; m = m.NextMatch())
            {
                tokens.Add(m);
                at = m.Index + m.Length;
            }
            if (text.Substring(at).Trim().Length > 0) throw new ArgumentException("Invalid query: " + text);

            var q = new Wql();
            int t = 0;
            Func<string, bool> take = word =>
            {
                if (t < tokens.Count && Same(tokens[t].Value.Trim(), word)) { t++; return true; }
                return false;
            };
            Func<string> name = () =>
            {
                if (t >= tokens.Count || !tokens[t].Groups["word"].Success) throw new ArgumentException("Invalid query: " + text);
                return tokens[t++].Groups["word"].Value;
            };
            Action<string> expect = word => { if (!take(word)) throw new ArgumentException("Invalid query: " + text); };

            expect("SELECT");
            if (!take("*"))
            {
                var list = new List<string> { name() };
                while (take(",")) list.Add(name());
                q.properties = list.ToArray();
            }
            expect("FROM");
            q.className = name();
            if (take("WHERE"))
            {
                do
                {
                    string property = name();
                    if (take("IS"))
                    {
                        expect("NOT");
                        expect("NULL");
                        q.conditions.Add(i => Read(i, property) != null);
                    }
                    else
                    {
                        expect("=");
                        if (t >= tokens.Count) throw new ArgumentException("Invalid query: " + text);
                        var literal = tokens[t++];
                        if (literal.Groups["str"].Success)
                        {
                            string s = literal.Groups["str"].Value;
                            s = Regex.Replace(s.Substring(1, s.Length - 2), "\\\\(.)", "$1");
                            q.conditions.Add(i => Read(i, property) != null && Same(Convert.ToString(Read(i, property), CultureInfo.InvariantCulture), s));
                        }
                        else if (literal.Groups["num"].Success)
                        {
                            decimal n = decimal.Parse(literal.Groups["num"].Value, CultureInfo.InvariantCulture);
                            q.conditions.Add(i => Read(i, property) != null && Convert.ToDecimal(Read(i, property), CultureInfo.InvariantCulture) == n);
                        }
                        else throw new ArgumentException("Invalid query: " + text);
                    }
                } while (take("AND"));
            }
            if (t != tokens.Count) throw new ArgumentException("Invalid query: " + text);
            return q;
        }

        static object Read(Instance i, string property)
        {
            object v;
            return i.Properties.TryGetValue(property, out v) ? v : null;
        }

        /// <summary>
        /// A class missing from the repository matches nothing here, with no error, where WMI
        /// reports an invalid class.
        /// </summary>
        public bool Matches(Instance i) { return Same(i.Class, className) && conditions.All(c => c(i)); }

        // Only the selected properties come back; one the instance lacks stays absent.
        public Dictionary<string, object> Select(Instance i)
        {
            if (properties == null) return i.Copy();
            var bag = Bag();
            foreach (var p in properties)
                if (i.Properties.ContainsKey(p)) bag[p] = i.Properties[p];
            return bag;
        }
    }
}
