using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Win32;
using Xunit;

// Scanner keeps static state and the stand-ins read process-wide settings, so tests run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FennoNo.Tests
{
    /// <summary>
    /// A scratch copy of the sample laptop that the stand-ins serve while a test runs; a test
    /// changes only what its case needs. The launcher (stubs/run) points LAPTOP_DIR at the sample
    /// and gives the process scratch registry stores, so registry edits are undone on Dispose.
    /// </summary>
    sealed class Laptop : IDisposable
    {
        static readonly string Sample = Environment.GetEnvironmentVariable("LAPTOP_DIR");
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "laptop-" + Guid.NewGuid().ToString("N"));
        readonly List<Action> undo = new List<Action>();

        public Laptop()
        {
            Assert.True(Directory.Exists(Sample), "run the tests through stubs/run");
            Directory.CreateDirectory(Dir);
            foreach (var f in Directory.GetFiles(Sample)) File.Copy(f, Path.Combine(Dir, Path.GetFileName(f)));
            Environment.SetEnvironmentVariable("LAPTOP_DIR", Dir);
        }

        public ScanResult Scan(Action<int> progress = null) { return Scanner.Run(progress ?? (i => { })); }

        public Dictionary<string, object> Report(string section) { return (Dictionary<string, object>)Scan().Report[section]; }

        public void Dispose()
        {
            undo.Reverse();
            undo.ForEach(u => u());
            Environment.SetEnvironmentVariable("LAPTOP_DIR", Sample);
            Directory.Delete(Dir, true);
        }

        // Replaces text in one of the laptop's files; the text must be there.
        public void Edit(string file, string from, string to)
        {
            string path = Path.Combine(Dir, file), text = File.ReadAllText(path);
            Assert.Contains(from, text);
            File.WriteAllText(path, text.Replace(from, to));
        }

        public void Delete(string file) { File.Delete(Path.Combine(Dir, file)); }

        public void Write(string file, string text) { File.WriteAllText(Path.Combine(Dir, file), text); }

        /// <summary>Removes the WMI instances of a class, or only those whose text holds containing.</summary>
        public void Remove(string cls, string containing = "")
        {
            Wmi(doc =>
            {
                foreach (var i in doc.SelectNodes("//instance[@class='" + cls + "']").Cast<XmlElement>().ToList())
                    if (i.InnerText.Contains(containing)) i.ParentNode.RemoveChild(i);
            });
        }

        /// <summary>
        /// Sets a property, embedded ones included, in every WMI instance of a class whose text holds
        /// containing.
        /// </summary>
        public void Set(string cls, string property, string value, string containing = "")
        {
            Wmi(doc =>
            {
                foreach (XmlElement i in doc.SelectNodes("//instance[@class='" + cls + "']"))
                    if (i.InnerText.Contains(containing))
                        foreach (XmlElement p in i.SelectNodes(".//property[@name='" + property + "']")) p.InnerText = value;
            });
        }

        /// <summary>Adds a WMI instance; properties come in threes: name, CIM type, value.</summary>
        public void Add(string ns, string cls, params string[] props)
        {
            Wmi(doc =>
            {
                var i = doc.CreateElement("instance");
                i.SetAttribute("class", cls);
                for (int k = 0; k < props.Length; k += 3)
                {
                    var p = doc.CreateElement("property");
                    p.SetAttribute("name", props[k]);
                    p.SetAttribute("type", props[k + 1]);
                    p.InnerText = props[k + 2];
                    i.AppendChild(p);
                }
                doc.SelectSingleNode("//namespace[@name='" + ns + "']").AppendChild(i);
            });
        }

        public void AddDevice(string name, string pnpClass, string id)
        {
            Add("root\\cimv2", "Win32_PnPEntity", "Name", "string", name, "PNPClass", "string", pnpClass, "DeviceID", "string", id);
        }

        void Wmi(Action<XmlDocument> change)
        {
            var doc = new XmlDocument();
            string path = Path.Combine(Dir, "wmi.xml");
            doc.Load(path);
            change(doc);
            doc.Save(path);
        }

        /// <summary>Sets a registry value (null deletes it) and puts the old one back on Dispose.</summary>
        public void SetRegistry(RegistryKey hive, string key, string name, object value)
        {
            using (var k = hive.CreateSubKey(key))
            {
                object old = k.GetValue(name);
                var kind = old == null ? RegistryValueKind.Unknown : k.GetValueKind(name);
                if (value == null) k.DeleteValue(name, false); else k.SetValue(name, value);
                undo.Add(() =>
                {
                    using (var u = hive.CreateSubKey(key))
                        if (old == null) u.DeleteValue(name, false); else u.SetValue(name, old, kind);
                });
            }
        }
    }
}
