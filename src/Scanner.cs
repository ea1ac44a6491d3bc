/*
 * Collects a hardware and Windows profile of the local laptop into a nested dictionary report. It
 * reads WMI, the registry, a few system command-line tools and native helper classes. Run drives
 * nine fixed steps in order and reports progress before each one. Any exception thrown inside a
 * step becomes a text note, and the scan carries on. Each step writes its own top-level report
 * keys, so a failed step keeps only what it wrote before throwing. A static PnP device list is
 * cleared at the start of every Run and then shared by the NPU, wireless and camera readers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.Win32;

namespace FennoNo
{
    public static class Scanner
    {
        /// <summary>
        /// Labels indexed by the numbers Run passes to Step. They also prefix failure notes, and
        /// their count is the final progress value, so adding a label needs a matching Step call in
        /// Run.
        /// </summary>
        public static readonly string[] Steps = {
            "Identifying this laptop",
            "Processor and graphics",
            "Memory",
            "Storage and drive health",
            "Display",
            "Battery health",
            "Wireless and connectivity",
            "Keyboard, cameras and sign-in",
            "Windows and security"
        };

        /// <summary>
        /// The invariant culture keeps the timestamp and formatted numbers such as "1.5 TB" free of
        /// locale-specific separators.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Filled lazily by Pnp and reset to null by Run, so one scan enumerates PnP devices at
        /// most once while the next scan sees current devices.
        /// </summary>
        static List<Dictionary<string, string>> pnpCache;

        /// <summary>
        /// The progress callback receives 0 through 8 as each step starts, then 9 (Steps.Length)
        /// when all steps have run. The returned Report holds the header fields, whatever the steps
        /// wrote, and the notes; Local and SerialHash come only from the first step.
        /// </summary>
        public static ScanResult Run(Action<int> progress)
        {
            // report is the outward result, while local collects values kept apart from it; only
            // ReadDevice writes to local.
            var report = new Dictionary<string, object>();
            var local = new Dictionary<string, object>();
            var notes = new List<object>();
            string serialHash = null;
            // Clearing the cache here forces the first Pnp call of this scan to query WMI again
            // instead of reusing devices from an earlier Run.
            pnpCache = null;
            report["schema"] = 1;
            report["category"] = "laptops";
            report["app_version"] = "1.1.0";
            // UTC time to the second, with a literal "T" and "Z" around it.
            report["scanned_at"] = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", Inv);

            // The hash leaves the lambda through the captured local. If this step throws before
            // returning, serialHash stays null and the result carries no hash.
            Step(0, progress, notes, () => serialHash = ReadDevice(report, local));
            // Three readers share one step, so an exception in ReadCpu skips ReadGpus and ReadNpu
            // and leaves their keys absent from the report.
            Step(1, progress, notes, () => { ReadCpu(report); ReadGpus(report); ReadNpu(report); });
            Step(2, progress, notes, () => ReadMemory(report));
            Step(3, progress, notes, () => ReadStorage(report));
            Step(4, progress, notes, () => ReadDisplay(report));
            Step(5, progress, notes, () => ReadBattery(report));
            Step(6, progress, notes, () => ReadWireless(report));
            // As in step 1, a throw in ReadKeyboard skips ReadCameras for this scan.
            Step(7, progress, notes, () => { ReadKeyboard(report); ReadCameras(report); });
            Step(8, progress, notes, () => ReadWindows(report));

            // Stored after every step has run, so it holds each failure note; an empty list means
            // no step threw.
            report["notes"] = notes;
            progress(Steps.Length);
            return new ScanResult { Report = report, Local = local, SerialHash = serialHash };
        }

        static void Step(int index, Action<int> progress, List<object> notes, Action work)
        {
            // Progress is reported before the work starts, so the value names the step now
            // running, not the last one finished.
            progress(index);
            // A failure becomes a note such as "Memory: <exception message>" and the next step
            // still runs. Keys the work wrote before throwing remain in the report.
            try { work(); }
            catch (Exception e) { notes.Add(Steps[index] + ": " + e.Message); }
        }

        // ---------- identity ----------

        static string ReadDevice(Dictionary<string, object> report, Dictionary<string, object> local)
        {
            // Each CIM loop keeps the values of the last instance returned, and a query that
            // returns no rows leaves its fields null.
            string mfg = null, model = null, family = null, sku = null, version = null, serial = null;

            foreach (var o in Cim("SELECT Manufacturer, Model, SystemFamily, SystemSKUNumber FROM Win32_ComputerSystem"))
            {
                mfg = Str(o, "Manufacturer");
                model = Str(o, "Model");
                family = Str(o, "SystemFamily");
                sku = Str(o, "SystemSKUNumber");
            }
            foreach (var o in Cim("SELECT Version FROM Win32_ComputerSystemProduct")) version = Str(o, "Version");
            foreach (var o in Cim("SELECT SerialNumber FROM Win32_BIOS")) serial = Str(o, "SerialNumber");

            // Stays 0 when no enclosure reports types, which ChassisName maps to "unknown". Only
            // the first code of the last enclosure's ChassisTypes array is used.
            int chassis = 0;
            foreach (var o in Cim("SELECT ChassisTypes FROM Win32_SystemEnclosure"))
            {
                // The as-cast yields null if the property is missing or not a 16-bit unsigned
                // array, and the row is then ignored.
                var t = o["ChassisTypes"] as ushort[];
                if (t != null && t.Length > 0) chassis = t[0];
            }

            // The normalised brand feeds both model cleanup and the hash salt below, so changing
            // brand normalisation changes the hash produced for the same machine.
            string brand = CleanManufacturer(mfg);
            string modelClean = CleanModel(brand, model, version, family);

            var device = new Dictionary<string, object>();
            device["manufacturer"] = brand;
            device["model"] = modelClean;
            // The unmodified WMI model is kept beside the cleaned one, so cleanup rules can be
            // checked against the source text.
            device["model_raw"] = model;
            // Blank family and SKU values are left out of the report rather than stored as empty
            // strings.
            if (!Blank(family)) device["family"] = family;
            if (!Blank(sku)) device["sku"] = sku;
            device["chassis"] = ChassisName(chassis);
            report["device"] = device;

            // Without a plausible serial, local gets no serial_last4 and the caller receives a
            // null hash, while the device entry above is already in the report.
            if (!RealSerial(serial)) return null;

            // Trimming and upper-casing first make the hash independent of case and padding; for
            // example, " abc12345 " and "ABC12345" hash identically.
            serial = serial.Trim().ToUpperInvariant();
            // For example, "ABC12345" keeps "2345". A serial of exactly four characters is stored
            // whole, since RealSerial already rejected shorter ones.
            local["serial_last4"] = serial.Length > 4 ? serial.Substring(serial.Length - 4) : serial;
            using (var sha = SHA256.Create())
            {
                // Hashes the UTF-8 text of the fixed prefix, the upper-cased brand and the serial,
                // joined by colons, so one serial under two brands gives two hashes. Any change to
                // the prefix, separator or casing changes every hash.
                var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(
                    "torsavex-serial-v1:" + brand.ToUpperInvariant() + ":" + serial));
                // The 32 digest bytes become 64 lowercase hex characters.
                return string.Concat(bytes.Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Matches the upper-cased, trimmed name against the table by ordinal prefix, and the first
        /// row in table order wins. For example, "HEWLETT-PACKARD" matches the "HEWLETT" row. The
        /// "LG " row needs a space after the two letters.
        /// </summary>
        static string CleanManufacturer(string raw)
        {
            string r = (raw ?? "").Trim();
            string up = r.ToUpperInvariant();
            var map = new[,] {
                {"DELL", "Dell"}, {"HEWLETT", "HP"}, {"HP", "HP"}, {"LENOVO", "Lenovo"},
                {"ASUS", "ASUS"}, {"ACER", "Acer"}, {"MICROSOFT", "Microsoft"}, {"MICRO-STAR", "MSI"},
                {"MSI", "MSI"}, {"SAMSUNG", "Samsung"}, {"APPLE", "Apple"}, {"RAZER", "Razer"},
                {"FRAMEWORK", "Framework"}, {"GIGABYTE", "Gigabyte"}, {"HUAWEI", "Huawei"},
                {"XIAOMI", "Xiaomi"}, {"HONOR", "Honor"}, {"FUJITSU", "Fujitsu"}, {"DYNABOOK", "Dynabook"},
                {"TOSHIBA", "Toshiba"}, {"LG ", "LG"}, {"LG ELECTRONICS", "LG"}, {"PANASONIC", "Panasonic"},
                {"MEDION", "Medion"}, {"GETAC", "Getac"}, {"SCHENKER", "Schenker"}, {"CHUWI", "Chuwi"},
                {"VAIO", "VAIO"}, {"GOOGLE", "Google"}
            };
            for (int i = 0; i < map.GetLength(0); i++)
                if (up.StartsWith(map[i, 0], StringComparison.Ordinal)) return map[i, 1];
            // Only reached when no table row matched; null or whitespace input becomes "Unknown".
            if (r.Length == 0) return "Unknown";
            // Takes the first word without a trailing comma or period. Words longer than four
            // characters are title-cased and shorter ones upper-cased: "EXAMPLECORP Ltd." gives
            // "Examplecorp" and "Xyz, Inc." gives "XYZ".
            string first = r.Split(' ')[0].TrimEnd(',', '.');
            return first.Length > 4 ? char.ToUpperInvariant(first[0]) + first.Substring(1).ToLowerInvariant()
                                    : first.ToUpperInvariant();
        }

        /// <summary>
        /// Derives a readable model name in stages: brand-specific rewrites first, then a family
        /// fallback for code-like models, then removal of a leading brand word and collapsing of
        /// repeated spaces. The stages run in this order, so each sees the previous result.
        /// </summary>
        static string CleanModel(string brand, string model, string version, string family)
        {
            // Null becomes empty, so every regex below runs on a string and an unknown model ends
            // as "".
            string m = (model ?? "").Trim();

            // Lenovo puts the friendly name in the version string and an internal code in the model.
            if (brand == "Lenovo" && !Blank(version) &&
                !Regex.IsMatch(version, "^(none|not applicable|to be filled)", RegexOptions.IgnoreCase))
                m = version.Trim();

            if (brand == "HP")
            {
                // Removes the brand word at the start; the next line removes a trailing "Notebook
                // PC", "Laptop PC" or bare "PC". For example, "<brand> Example 840 G8 Notebook PC"
                // becomes "Example 840 G8".
                m = Regex.Replace(m, "^HP\\s+", "", RegexOptions.IgnoreCase);
                m = Regex.Replace(m, "\\s+(Notebook|Laptop)?\\s*PC$", "", RegexOptions.IgnoreCase);
            }
            if (brand == "ASUS")
            {
                m = m.Replace("_ASUSLaptop", "");
                m = Regex.Replace(m, "^ASUS\\s+", "", RegexOptions.IgnoreCase);
                // The backreference collapses a code repeated around an underscore at the end. For
                // example, "<brand> Example AB123_AB123" becomes "Example AB123" after the brand
                // prefix is removed on the line above.
                m = Regex.Replace(m, "\\b([A-Z0-9]+)_\\1$", "$1");
            }
            // A model made only of four or more upper-case letters, digits or hyphens, such as
            // "AB12-CD34", is treated as a code. It is replaced by the family when the family has
            // a space after its first character and differs from the code.
            if (Regex.IsMatch(m, "^[A-Z0-9\\-]{4,}$") && !Blank(family) &&
                family.IndexOf(' ') > 0 && !family.Equals(m, StringComparison.OrdinalIgnoreCase))
                m = family.Trim();

            // Removes the brand and one following space case-insensitively. For example, brand
            // "Dell" with model "dell Example 5420" gives "Example 5420".
            if (m.StartsWith(brand + " ", StringComparison.OrdinalIgnoreCase))
                m = m.Substring(brand.Length + 1);
            return Regex.Replace(m, "\\s{2,}", " ").Trim();
        }

        /// <summary>
        /// Maps one SMBIOS chassis type code to a coarse category. 0 (nothing reported) and every
        /// unlisted code give "unknown".
        /// </summary>
        static string ChassisName(int t)
        {
            switch (t)
            {
                case 8: case 9: case 10: case 14: return "laptop";
                case 31: return "convertible";
                case 32: return "detachable";
                case 30: return "tablet";
                case 3: case 4: case 5: case 6: case 7: case 13: case 15: case 16: case 35: case 36:
                    return "desktop";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Rejects serials that are empty, shorter than four characters, or begin with a common
        /// firmware filler. The check is a prefix match, so any serial that starts with "none" is
        /// rejected too; zeros are filler only when they are the whole serial, such as "0000".
        /// </summary>
        static bool RealSerial(string s)
        {
            if (Blank(s)) return false;
            s = s.Trim();
            if (s.Length < 4) return false;
            if (Regex.IsMatch(s, "^(to be filled|default string|system serial|not specified|none|n/a|0+$|1234567890?|123456789|chassis serial|o\\.?e\\.?m)",
                RegexOptions.IgnoreCase)) return false;
            return true;
        }

        // ---------- processor ----------

        static void ReadCpu(Dictionary<string, object> report)
        {
            // Only the first processor row is reported because of the break. No rows leaves the
            // "cpu" key absent.
            foreach (var o in Cim("SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed FROM Win32_Processor"))
            {
                var c = new Dictionary<string, object>();
                string raw = Str(o, "Name");
                c["name"] = CleanCpu(raw);
                c["raw"] = raw;
                // Long returns 0 for missing or unconvertible values, so 0 cores, threads or MHz
                // means the value was not reported.
                c["cores"] = (int)Long(o, "NumberOfCores");
                c["threads"] = (int)Long(o, "NumberOfLogicalProcessors");
                c["base_mhz"] = (int)Long(o, "MaxClockSpeed");
                report["cpu"] = c;
                break;
            }
        }

        /// <summary>
        /// Strips marketing text from the processor name step by step. For example, "12th Gen
        /// Foo(R) Bar(TM) 7-1234 CPU @ 2.40GHz" loses the marks, then " @ 2.40GHz", then "12th Gen
        /// ", then " CPU", leaving "Foo Bar 7-1234".
        /// </summary>
        static string CleanCpu(string raw)
        {
            string r = raw ?? "";
            r = Regex.Replace(r, "\\((R|TM)\\)", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, "\\s*@\\s*[\\d.]+\\s*GHz", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, "^\\s*\\d+(st|nd|rd|th)\\s+Gen\\s+", "", RegexOptions.IgnoreCase);
            // Drops a trailing integrated-graphics suffix that starts with " w/" or " with"
            // followed by the graphics brand word.
            r = Regex.Replace(r, "\\s+(w/|with)\\s+Radeon.*$", "", RegexOptions.IgnoreCase);
            // Removes phrases like " 8-Core Processor" before the generic " Processor" rule below
            // can remove only half of them.
            r = Regex.Replace(r, "\\s+\\d+-Core\\s+Processor", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, "\\s+(CPU|Processor)\\b", "", RegexOptions.IgnoreCase);
            r = Regex.Replace(r, "\\s{2,}", " ").Trim();
            // For this family, the name is split on " - ". The first part is kept, and the second
            // is appended only if it starts with "X" and a digit. The vendor word is added in
            // front if missing; for example, "Snapdragon Z - X1A00 - other" becomes "<vendor>
            // Snapdragon Z X1A00".
            if (r.IndexOf("Snapdragon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                var parts = r.Split(new[] { " - " }, StringSplitOptions.RemoveEmptyEntries);
                r = parts[0].Trim();
                if (parts.Length > 1 && Regex.IsMatch(parts[1].Trim(), "^X\\d"))
                    r = r + " " + parts[1].Trim();
                if (!r.StartsWith("Qualcomm", StringComparison.OrdinalIgnoreCase))
                    r = "Qualcomm " + r;
            }
            return r;
        }

        // ---------- graphics ----------

        static void ReadGpus(Dictionary<string, object> report)
        {
            // qwMemorySize is the authoritative VRAM size; Win32_VideoController.AdapterRAM tops out at 4 GB.
            var qwMem = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            // Best effort: any registry failure leaves qwMem empty, and VRAM then comes from
            // AdapterRAM for every adapter.
            try
            {
                // Each four-digit subkey of this device class key, such as "0000", describes one
                // installed adapter. Other subkeys are skipped by the regex below.
                using (var klass = Registry.LocalMachine.OpenSubKey(
                    "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (klass != null)
                    {
                        foreach (string sub in klass.GetSubKeyNames())
                        {
                            if (!Regex.IsMatch(sub, "^\\d{4}$")) continue;
                            using (var k = klass.OpenSubKey(sub))
                            {
                                if (k == null) continue;
                                string desc = k.GetValue("DriverDesc") as string;
                                object mem = k.GetValue("HardwareInformation.qwMemorySize")
                                          ?? k.GetValue("HardwareInformation.MemorySize");
                                long bytes = 0;
                                // A QWORD arrives as long. A DWORD arrives as int and is read as
                                // unsigned, so -1 becomes 4294967295. Binary data of eight or more
                                // bytes is read as a 64-bit integer, and four to seven bytes as a
                                // 32-bit unsigned integer.
                                if (mem is long) bytes = (long)mem;
                                else if (mem is int) bytes = (uint)(int)mem;
                                else if (mem is byte[] && ((byte[])mem).Length >= 4)
                                    bytes = ((byte[])mem).Length >= 8
                                        ? BitConverter.ToInt64((byte[])mem, 0)
                                        : BitConverter.ToUInt32((byte[])mem, 0);
                                // The map is keyed by trimmed DriverDesc, ignoring case. Later
                                // subkeys with the same description overwrite earlier ones, and
                                // zero or negative sizes are not stored.
                                if (desc != null && bytes > 0) qwMem[desc.Trim()] = bytes;
                            }
                        }
                    }
                }
            }
            catch (Exception) { }

            var gpus = new List<object>();
            foreach (var o in Cim("SELECT Name, AdapterRAM, PNPDeviceID FROM Win32_VideoController"))
            {
                string name = Str(o, "Name");
                string pnp = Str(o, "PNPDeviceID") ?? "";
                // Nameless and virtual or remote adapters are left out of the list entirely.
                if (Blank(name) || IsVirtualAdapter(name, pnp)) continue;

                string p = pnp.ToUpperInvariant();
                // The PCI vendor ID in the PnP device ID picks the rule. The first vendor is
                // always discrete. The other two are discrete only when the name matches their
                // discrete-series patterns, and any other vendor counts as integrated.
                bool nvidia = p.Contains("VEN_10DE");
                bool amd = p.Contains("VEN_1002");
                bool intel = p.Contains("VEN_8086");
                bool integrated;
                if (nvidia) integrated = false;
                else if (amd) integrated = !Regex.IsMatch(name, "\\bRX\\s*\\d|\\bPro\\s+W\\d", RegexOptions.IgnoreCase);
                else if (intel) integrated = !Regex.IsMatch(name, "Arc(\\(TM\\))?\\s+(Pro\\s+)?A\\d", RegexOptions.IgnoreCase);
                else integrated = true;

                var g = new Dictionary<string, object>();
                // Removes (R) and (TM) marks, then collapses the double spaces they leave.
                g["name"] = Regex.Replace(Regex.Replace(name, "\\((R|TM)\\)", "", RegexOptions.IgnoreCase),
                    "\\s{2,}", " ").Trim();
                g["integrated"] = integrated;
                if (!integrated)
                {
                    long bytes;
                    // The lookup uses the trimmed WMI name, so a DriverDesc that differs from Name
                    // falls back to AdapterRAM. The value is rounded to whole GiB; for example,
                    // 8589934592 bytes gives 8.
                    if (!qwMem.TryGetValue(name.Trim(), out bytes)) bytes = Long(o, "AdapterRAM");
                    if (bytes > 0) g["vram_gb"] = (int)Math.Round(bytes / 1024.0 / 1024.0 / 1024.0);
                }
                gpus.Add(g);
            }
            // OrderBy is stable, so discrete adapters come first and keep their WMI order,
            // followed by integrated ones.
            report["gpus"] = gpus.OrderBy(x => ((Dictionary<string, object>)x)["integrated"] is true ? 1 : 0).ToList();
        }

        /// <summary>
        /// Software-enumerated devices (PnP IDs starting with ROOT\ or SWD\) are virtual. So are
        /// names containing any listed remote, virtual or display-capture term, matched as
        /// case-insensitive substrings.
        /// </summary>
        static bool IsVirtualAdapter(string name, string pnp)
        {
            if (Regex.IsMatch(pnp, "^(ROOT|SWD)\\\\", RegexOptions.IgnoreCase)) return true;
            return Regex.IsMatch(name, "Basic Display|Basic Render|Remote|Virtual|Parsec|DisplayLink|Citrix|Hyper-V|spacedesk|Idd",
                RegexOptions.IgnoreCase);
        }

        // ---------- NPU ----------

        static void ReadNpu(Dictionary<string, object> report)
        {
            // The first ComputeAccelerator-class device in PnP order is reported. When none
            // exists, "npu" is set to null rather than left absent.
            foreach (var d in Pnp())
            {
                if (Eq(d["class"], "ComputeAccelerator"))
                {
                    var n = new Dictionary<string, object>();
                    n["name"] = Regex.Replace(Regex.Replace(d["name"], "\\((R|TM)\\)", "", RegexOptions.IgnoreCase),
                        "\\s{2,}", " ").Trim();
                    report["npu"] = n;
                    return;
                }
            }
            report["npu"] = null;
        }

        // ---------- memory ----------

        static void ReadMemory(Dictionary<string, object> report)
        {
            // Totals are built over modules with positive capacity. ddrType takes the first
            // nonzero type, speed the lowest positive speed, and the two counters split modules
            // into socketed and everything else.
            long total = 0;
            int ddrType = 0, speed = 0, soldered = 0, slotted = 0;
            bool ecc = false, eccKnown = false;
            var list = new List<object>();

            foreach (var o in Cim("SELECT Capacity, Speed, ConfiguredClockSpeed, SMBIOSMemoryType, MemoryType, FormFactor, TotalWidth, DataWidth FROM Win32_PhysicalMemory"))
            {
                long cap = Long(o, "Capacity");
                // Zero-capacity rows, such as empty slots, are neither totalled, counted nor
                // listed.
                if (cap <= 0) continue;
                total += cap;

                long width = Long(o, "TotalWidth"), data = Long(o, "DataWidth");
                // One module reporting both widths marks ECC as known, and the array-level flag
                // below is then ignored. TotalWidth 72 with DataWidth 64 sets ECC; 64 and 64 does
                // not.
                if (data > 0 && width > 0) eccKnown = true;
                if (data > 0 && width > data) ecc = true;

                int t = (int)Long(o, "SMBIOSMemoryType");
                if (t == 0) t = (int)Long(o, "MemoryType");
                // The SMBIOS type is preferred over the older MemoryType field. The first module
                // yielding a nonzero code decides the type for all.
                if (ddrType == 0) ddrType = t;

                int sp = (int)Long(o, "ConfiguredClockSpeed");
                if (sp <= 0) sp = (int)Long(o, "Speed");
                // Configured speed wins over rated speed. The minimum across modules is kept, so
                // modules at 5600 and 4800 report 4800.
                if (sp > 0 && (speed == 0 || sp < speed)) speed = sp;

                int form = (int)Long(o, "FormFactor");
                var m = new Dictionary<string, object>();
                m["size_gb"] = (int)Math.Round(cap / 1024.0 / 1024.0 / 1024.0);
                // Form 12 and 8 are named sockets, the listed codes are labelled soldered, and the
                // rest "unknown". The counters below treat everything except 12 and 8 as soldered,
                // including "unknown".
                m["form"] = form == 12 ? "SO-DIMM" : form == 8 ? "DIMM" :
                            form == 14 || form == 21 || form == 9 || form == 22 ? "soldered" : "unknown";
                if (form == 12 || form == 8) slotted++; else soldered++;
                list.Add(m);
            }

            // The type uses the lowest module speed, so an LPDDR "X" label needs every module at
            // or above its threshold.
            string type = MemoryTypeName(ddrType, speed);
            bool lp = type != null && type.StartsWith("LPDDR", StringComparison.Ordinal);
            int slotCount = 0;
            foreach (var o in Cim("SELECT MemoryDevices, Use, MemoryErrorCorrection FROM Win32_PhysicalMemoryArray"))
            {
                if (Long(o, "Use") != 3) continue; // system memory only
                // MemoryDevices from every system-memory array is added up, giving the total slot
                // count.
                slotCount += (int)Long(o, "MemoryDevices");
                long correction = Long(o, "MemoryErrorCorrection");
                // Correction values 5 through 7 set ECC, but only when no module reported both
                // widths.
                if (!eccKnown && correction >= 5 && correction <= 7) ecc = true;
            }

            var mem = new Dictionary<string, object>();
            // Bytes are rounded to whole GiB; for example, 17179869184 gives 16.
            mem["total_gb"] = (int)Math.Round(total / 1024.0 / 1024.0 / 1024.0);
            mem["type"] = type;
            mem["ecc"] = ecc;
            mem["speed_mts"] = speed > 0 ? (object)speed : null;
            mem["modules"] = list;
            // LPDDR memory, or no DIMM or SO-DIMM module at all, marks memory as not upgradeable,
            // and no slot keys are written.
            if (lp || slotted == 0)
            {
                mem["upgradeable"] = false;
                mem["layout"] = "soldered";
            }
            else
            {
                mem["upgradeable"] = true;
                // slots_total is null when the arrays report no device count; slots_used counts
                // only socketed modules.
                mem["slots_total"] = slotCount > 0 ? (object)slotCount : null;
                mem["slots_used"] = slotted;
                // Socketed modules next to any non-socketed one are reported as a mixed layout.
                mem["layout"] = soldered > 0 ? "soldered + slot" : "slots";
            }
            report["memory"] = mem;
        }

        /// <summary>
        /// Maps an SMBIOS memory type code to a name, using speed to split LPDDR4 from LPDDR4X at
        /// 4266 MT/s and LPDDR5 from LPDDR5X at 7000. For example, code 35 at 6400 gives "LPDDR5".
        /// Unlisted codes, including 0, give null.
        /// </summary>
        static string MemoryTypeName(int t, int speed)
        {
            switch (t)
            {
                case 20: return "DDR";
                case 21: return "DDR2";
                case 24: return "DDR3";
                case 26: return "DDR4";
                case 27: return "LPDDR";
                case 28: return "LPDDR2";
                case 29: return "LPDDR3";
                case 30: return speed >= 4266 ? "LPDDR4X" : "LPDDR4";
                case 34: return "DDR5";
                case 35: return speed >= 7000 ? "LPDDR5X" : "LPDDR5";
                default: return null;
            }
        }

        // ---------- storage ----------

        static void ReadStorage(Dictionary<string, object> report)
        {
            var media = new List<Dictionary<string, object>>();
            // Physical disks come from the Windows Storage namespace, which exposes bus type,
            // media type and health status per disk.
            foreach (var o in Query("root\\Microsoft\\Windows\\Storage", "SELECT DeviceId, FriendlyName, Model, Size, MediaType, BusType, HealthStatus FROM MSFT_PhysicalDisk"))
            {
                int bus = (int)Long(o, "BusType");
                // Skip USB, virtual disks and card readers - the drive the device shipped with is internal.
                if (bus == 7 || bus == 14 || bus == 15 || bus == 16 || bus == 9 || bus == 6 || bus == 4 || bus == 12) continue;

                int num;
                // The DeviceId text is parsed as the disk number; a non-numeric ID leaves num at
                // 0.
                int.TryParse(Str(o, "DeviceId"), out num);
                // Model is preferred, then FriendlyName, then an empty string, so the vendor and
                // model helpers never see null.
                string model = Str(o, "Model") ?? Str(o, "FriendlyName") ?? "";
                long size = Long(o, "Size");
                int mt = (int)Long(o, "MediaType");
                var m = new Dictionary<string, object>();
                m["number"] = num;
                string vendor = DiskVendor(model);
                m["vendor"] = vendor;
                m["model"] = CleanDiskModel(model, vendor);
                // Decimal gigabytes; for example, 512110190592 bytes gives 512.
                m["size_gb"] = (long)Math.Round(size / 1000.0 / 1000.0 / 1000.0); // capacity marketing: decimal
                m["size_label"] = SizeLabel(size);
                m["bus"] = BusName(bus);
                // MediaType 3 means HDD. MediaType 4, or an NVMe, eMMC or UFS bus, means SSD
                // whatever MediaType says.
                m["media"] = mt == 3 ? "HDD" : mt == 4 || bus == 17 || bus == 13 || bus == 19 ? "SSD" : "unknown";

                // NVMe disks read the native health log and the PCIe link; other disks use the WMI
                // reliability counters.
                if (bus == 17)
                {
                    m["health"] = NvmeHealth(num);
                    var link = PcieLink(num);
                    if (link != null)
                    {
                        m["pcie_gen"] = link[0];
                        m["pcie_link_gen"] = link[1];
                        // Lanes are stored only when the link width is positive; the two speed
                        // keys are always written when a link was found.
                        if (link[2] > 0) m["pcie_lanes"] = link[2];
                    }
                }
                else
                {
                    m["health"] = ReliabilityHealth(o);
                }

                int hs = (int)Long(o, "HealthStatus");
                // NvmeHealth always sets a status, while ReliabilityHealth never does. So
                // HealthStatus decides for non-NVMe disks and for NVMe disks whose log could not
                // be read (null health becomes a new dictionary here).
                var health = m["health"] as Dictionary<string, object> ?? new Dictionary<string, object>();
                if (!health.ContainsKey("status"))
                    health["status"] = hs == 2 ? "failing" : hs == 1 ? "warning" : hs == 0 ? "healthy" : "unknown";
                m["health"] = health;
                media.Add(m);
            }
            // Sorted by disk number; disks whose DeviceId did not parse all share 0.
            report["storage"] = media.OrderBy(x => (int)x["number"]).Cast<object>().ToList();
        }

        /// <summary>
        /// Reads fields from the NVMe SMART/health log page at their standard byte offsets:
        /// critical warning, temperature, spare, used percentage, data units and counters. It
        /// derives remaining life and an overall status from them.
        /// </summary>
        static Dictionary<string, object> NvmeHealth(int number)
        {
            byte[] log = Native.ReadNvmeHealthLog(number);
            // A failed native read returns null, and ReadStorage then takes the status from
            // HealthStatus.
            if (log == null) return null;
            var h = new Dictionary<string, object>();
            // percent is 100 minus the used percentage, floored at 0. For example, 7 gives 93 and
            // 120 gives 0.
            int used = log[5]; // percentage_used, may exceed 100
            h["percent"] = Math.Max(0, 100 - used);
            h["used_percent"] = used;
            h["spare_percent"] = (int)log[3];
            h["critical_warning"] = (int)log[0];
            // Kelvin; for example, 313 gives 40 °C. Readings of 200 or less are treated as absent
            // and produce no temperature key.
            int temp = BitConverter.ToUInt16(log, 1);
            if (temp > 200) h["temperature_c"] = temp - 273;
            // Data units are 512,000 bytes each, and only the low 64 bits of the counter are read.
            // For example, 20,000,000 units gives 10.24 TB.
            h["written_tb"] = Math.Round(BitConverter.ToUInt64(log, 48) * 512000.0 / 1e12, 2);
            h["read_tb"] = Math.Round(BitConverter.ToUInt64(log, 32) * 512000.0 / 1e12, 2);
            h["power_on_hours"] = (long)BitConverter.ToUInt64(log, 128);
            h["power_cycles"] = (long)BitConverter.ToUInt64(log, 112);
            h["unsafe_shutdowns"] = (long)BitConverter.ToUInt64(log, 144);
            long errors = (long)BitConverter.ToUInt64(log, 160);
            h["media_errors"] = errors;
            // Warning takes precedence over worn out. Any critical-warning bit, any media error,
            // or available spare below the threshold in byte 4 gives "warning". Only then does a
            // used percentage of 100 or more give "worn out".
            h["status"] = log[0] != 0 || errors > 0 || log[3] < log[4] ? "warning"
                       : used >= 100 ? "worn out" : "healthy";
            return h;
        }

        /// <summary>
        /// Reads only the first related reliability counter. Wear counts only when it is from 1 to
        /// 100, and zero hours or temperature are omitted. An empty result, or any WMI failure,
        /// returns null so the status falls back to HealthStatus.
        /// </summary>
        static Dictionary<string, object> ReliabilityHealth(ManagementObject disk)
        {
            try
            {
                foreach (ManagementBaseObject rc in disk.GetRelated("MSFT_StorageReliabilityCounter"))
                {
                    var h = new Dictionary<string, object>();
                    long wear = Long(rc, "Wear"), hours = Long(rc, "PowerOnHours"), temp = Long(rc, "Temperature");
                    if (wear > 0 && wear <= 100) { h["used_percent"] = (int)wear; h["percent"] = (int)(100 - wear); }
                    if (hours > 0) h["power_on_hours"] = hours;
                    if (temp > 0) h["temperature_c"] = (int)temp;
                    return h.Count > 0 ? h : null;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Finds the disk drive whose Index equals the number, and reads link speed and width from
        /// its parent device. Returns null unless the parent ID starts with "PCI\" and at least one
        /// speed is known. Only the first matching drive row is used.
        /// </summary>
        static int[] PcieLink(int number)
        {
            foreach (var o in Cim("SELECT PNPDeviceID FROM Win32_DiskDrive WHERE Index = " + number))
            {
                string pnp = Str(o, "PNPDeviceID");
                if (Blank(pnp)) return null;
                string parent = DeviceProp(pnp, "DEVPKEY_Device_Parent") as string;
                if (Blank(parent) || !parent.StartsWith("PCI\\", StringComparison.OrdinalIgnoreCase)) return null;
                var p = DeviceProps(parent,
                    "DEVPKEY_PciDevice_MaxLinkSpeed", "DEVPKEY_PciDevice_CurrentLinkSpeed", "DEVPKEY_PciDevice_CurrentLinkWidth");
                int maxS = ToInt(Get(p, "DEVPKEY_PciDevice_MaxLinkSpeed"));
                int curS = ToInt(Get(p, "DEVPKEY_PciDevice_CurrentLinkSpeed"));
                int width = ToInt(Get(p, "DEVPKEY_PciDevice_CurrentLinkWidth"));
                if (maxS <= 0 && curS <= 0) return null;
                // The first element is the higher of the two speeds, so a missing max still gives
                // a value. For example, max 4, current 3 and width 4 gives [4, 3, 4].
                return new[] { Math.Max(maxS, curS), curS, width };
            }
            return null;
        }

        /// <summary>
        /// Labels known bus codes for the report; every unlisted code becomes "other".
        /// </summary>
        static string BusName(int bus)
        {
            switch (bus)
            {
                case 17: return "NVMe";
                case 11: return "SATA";
                case 3: return "ATA";
                case 10: return "SAS";
                case 8: return "RAID";
                case 12: return "SD";
                case 13: return "eMMC";
                case 19: return "UFS";
                default: return "other";
            }
        }

        /// <summary>
        /// Guesses the drive vendor by ordinal prefix match on the upper-cased model, taking the
        /// first table row that matches. Short rows such as "CT", "ST" or "CA" match any model
        /// starting with those letters. No match returns null, which also turns off vendor
        /// stripping in CleanDiskModel.
        /// </summary>
        static string DiskVendor(string model)
        {
            string m = (model ?? "").ToUpperInvariant();
            var map = new[,] {
                {"SAMSUNG", "Samsung"}, {"MZ", "Samsung"}, {"CT", "Crucial"}, {"CRUCIAL", "Crucial"},
                {"MICRON", "Micron"}, {"MTFD", "Micron"}, {"WDC", "WD"}, {"WD", "WD"}, {"WESTERN DIGITAL", "WD"},
                {"SANDISK", "SanDisk"}, {"SDB", "SanDisk"}, {"KIOXIA", "Kioxia"}, {"KXG", "Kioxia"},
                {"KBG", "Kioxia"}, {"TOSHIBA", "Toshiba"}, {"SK HYNIX", "SK hynix"}, {"SKHYNIX", "SK hynix"},
                {"HFS", "SK hynix"}, {"BC7", "SK hynix"}, {"BC9", "SK hynix"}, {"PC SN", "WD"},
                {"INTEL", "Intel"}, {"SSDPE", "Intel"}, {"SOLIDIGM", "Solidigm"}, {"SSDPF", "Solidigm"},
                {"KINGSTON", "Kingston"}, {"SNV", "Kingston"}, {"SEAGATE", "Seagate"}, {"ST", "Seagate"},
                {"HGST", "HGST"}, {"LEXAR", "Lexar"}, {"ADATA", "ADATA"}, {"SABRENT", "Sabrent"},
                {"PHISON", "Phison"}, {"SPCC", "Silicon Power"}, {"HP SSD", "HP"}, {"LITEON", "Lite-On"},
                {"LITE-ON", "Lite-On"}, {"CA", "Lite-On"}, {"YMTC", "YMTC"}, {"BIWIN", "Biwin"},
                {"MICRON_", "Micron"}, {"APPLE", "Apple"}, {"UMIS", "UMIS"}, {"HUAWEI", "Huawei"}
            };
            for (int i = 0; i < map.GetLength(0); i++)
                if (m.StartsWith(map[i, 0], StringComparison.Ordinal)) return map[i, 1];
            return null;
        }

        static string CleanDiskModel(string model, string vendor)
        {
            string m = (model ?? "").Trim();
            // Removes the vendor word only when it is followed by a space, ignoring case.
            if (vendor != null && m.StartsWith(vendor + " ", StringComparison.OrdinalIgnoreCase)) m = m.Substring(vendor.Length + 1);
            m = Regex.Replace(m, "^(SAMSUNG|WDC|SK ?HYNIX|TOSHIBA|KIOXIA|INTEL|SEAGATE|KINGSTON|MICRON|CRUCIAL)\\s+", "", RegexOptions.IgnoreCase);
            // Drops a trailing firmware-style suffix made of a hyphen, two or more zeros and
            // letters or digits. For example, "XYZ-512G-00A1" becomes "XYZ-512G".
            return Regex.Replace(m, "-0{2,}[A-Z0-9]*$", "").Trim();
        }

        // Decimal units first (what the box says), then binary (what formatted caps add up to).
        static string SizeLabel(long bytes)
        {
            // Picks the table size with the smallest relative error below 6%. For example,
            // 512110190592 bytes is 512.11 decimal GB, off by 0.02% from 512, so it becomes "512
            // GB".
            double gbDec = bytes / 1e9;
            var marketing = new[] { 32, 64, 120, 128, 240, 250, 256, 480, 500, 512, 960, 1000, 1024, 2000, 2048, 4000, 4096, 8000, 8192 };
            int best = 0; double bestErr = 0.06;
            foreach (int m in marketing)
            {
                double err = Math.Abs(gbDec - m) / m;
                if (err < bestErr) { best = m; bestErr = err; }
            }
            // Terabyte sizes are bucketed: 1000 or 1024 gives "1 TB", 2048 gives "2 TB". A
            // 1000204886016-byte drive (1000.2 GB) matches 1000 and shows "1 TB".
            if (best >= 1000) return (best >= 8000 ? 8 : best >= 4000 ? 4 : best >= 2000 ? 2 : 1) + " TB";
            if (best > 0) return best + " GB";
            // Without a match, sizes under 1000 GB are rounded to whole GB and larger ones shown
            // with one decimal. For example, 1.5e12 bytes is outside every 6% window and shows
            // "1.5 TB".
            return gbDec < 1000 ? Math.Round(gbDec) + " GB" : (gbDec / 1000).ToString("0.#", Inv) + " TB";
        }

        // ---------- display ----------

        static void ReadDisplay(Dictionary<string, object> report)
        {
            string dev = null;
            // Output technologies counted as built-in panels: LVDS, embedded DisplayPort, embedded
            // UDI and internal (0x80000000).
            var internalTech = new HashSet<long> { 6, 11, 13, 0x80000000L };
            // The first connection whose output technology is in the set is taken as the built-in
            // panel.
            foreach (var o in Query("root\\wmi", "SELECT InstanceName, VideoOutputTechnology FROM WmiMonitorConnectionParams"))
            {
                long tech = Long(o, "VideoOutputTechnology");
                if (internalTech.Contains(tech)) { dev = Str(o, "InstanceName"); break; }
            }

            // Bit 1 of the digitizer value is read as touch and bit 4 as pen; these flags do not
            // depend on finding the panel.
            int dg = Native.Digitizer;
            var d = new Dictionary<string, object>();
            d["touch"] = (dg & 1) != 0;
            d["pen"] = (dg & 4) != 0;
            int pts = Native.MaxTouches;
            if (pts > 0) d["touch_points"] = pts;

            // With no internal panel, the display entry holds only the touch fields and
            // internal_found false.
            if (dev == null) { d["internal_found"] = false; report["display"] = d; return; }
            d["internal_found"] = true;

            // Drops the trailing "_<digits>" from the WMI instance name to get the PnP device path
            // under the Enum key. For example, "DISPLAY\ABC1234\4&1a2b&0&UID1_0" becomes
            // "DISPLAY\ABC1234\4&1a2b&0&UID1".
            string pnpBase = Regex.Replace(dev, "_\\d+$", "");

            int w = 0, h = 0, maxHz = 0;
            double diag = 0;

            byte[] edid = null;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum\\" + pnpBase + "\\Device Parameters"))
                    if (k != null) edid = k.GetValue("EDID") as byte[];
            }
            catch (Exception) { }

            if (edid != null)
            {
                var e = Edid.Parse(edid);
                if (e != null)
                {
                    w = e.Width; h = e.Height; maxHz = e.MaxRefresh;
                    // The diagonal is derived from millimetres. For example, 344 × 194 mm gives
                    // 394.9 mm, or 15.55 in, which SnapDiagonal turns into 15.6.
                    if (e.WidthMm > 0 && e.HeightMm > 0) diag = Math.Sqrt(e.WidthMm * e.WidthMm + e.HeightMm * e.HeightMm) / 25.4;
                    if (e.PanelVendor != null) d["panel_vendor"] = e.PanelVendor;
                    if (e.PanelCode != null) d["panel_code"] = e.PanelCode;
                    if (e.Hdr.HasValue) d["hdr"] = e.Hdr.Value;
                    if (e.MaxNits > 0) d["max_nits"] = e.MaxNits;
                }
            }

            // Only when the EDID gave no resolution is the preferred source mode of the same
            // instance used.
            if (w == 0)
                foreach (var o in Query("root\\wmi", "SELECT InstanceName, MonitorSourceModes, PreferredMonitorSourceModeIndex FROM WmiMonitorListedSupportedSourceModes"))
                {
                    if ((Str(o, "InstanceName") ?? "").Equals(dev, StringComparison.OrdinalIgnoreCase))
                    {
                        var modes = o["MonitorSourceModes"] as ManagementBaseObject[];
                        int idx = (int)Long(o, "PreferredMonitorSourceModeIndex");
                        if (modes != null && idx >= 0 && idx < modes.Length)
                        {
                            w = (int)Long(modes[idx], "HorizontalActivePixels");
                            h = (int)Long(modes[idx], "VerticalActivePixels");
                        }
                    }
                }

            // Only when the EDID gave no size are the WMI image sizes in centimetres used. For
            // example, 34 × 19 cm gives 38.95 cm, or 15.33 in, which snaps to 15.3.
            if (diag <= 0)
                foreach (var o in Query("root\\wmi", "SELECT InstanceName, MaxHorizontalImageSize, MaxVerticalImageSize FROM WmiMonitorBasicDisplayParams"))
                {
                    if ((Str(o, "InstanceName") ?? "").Equals(dev, StringComparison.OrdinalIgnoreCase))
                    {
                        double mh = Long(o, "MaxHorizontalImageSize"), mv = Long(o, "MaxVerticalImageSize");
                        if (mh > 0 && mv > 0) diag = Math.Sqrt(mh * mh + mv * mv) / 2.54;
                    }
                }

            if (w > 0 && h > 0)
            {
                d["width"] = w; d["height"] = h;
                d["resolution"] = w + "x" + h;
                d["aspect"] = AspectName(w, h);
                int[] hz = null;
                // Refresh rates are looked up only with a known resolution, and any failure there
                // is ignored.
                try { hz = Native.RefreshRates(pnpBase, w, h); } catch (Exception) { }
                if (hz != null)
                {
                    // The current rate is stored only when above 1. The maximum keeps the higher
                    // of the EDID value and the native one.
                    if (hz[0] > 1) d["current_hz"] = hz[0];
                    if (hz[1] > maxHz) maxHz = hz[1];
                }
            }
            if (maxHz > 0) d["max_hz"] = maxHz;
            if (diag > 0) d["size_in"] = SnapDiagonal(diag);

            report["display"] = d;
        }

        static string AspectName(int w, int h)
        {
            // The ratio is long side over short side, so portrait panels match too. For example,
            // 1920×1200 gives 1.6, or "16:10", and 3000×2000 gives 1.5, or "3:2". Anything else is
            // shown like "1.78:1".
            double r = (double)Math.Max(w, h) / Math.Min(w, h);
            if (Math.Abs(r - 16.0 / 9) < 0.02) return "16:9";
            if (Math.Abs(r - 16.0 / 10) < 0.02) return "16:10";
            if (Math.Abs(r - 3.0 / 2) < 0.02) return "3:2";
            if (Math.Abs(r - 4.0 / 3) < 0.02) return "4:3";
            if (Math.Abs(r - 21.0 / 9) < 0.05) return "21:9";
            return r.ToString("0.00", Inv) + ":1";
        }

        // EDID reports millimetres, often a few short of the marketed size.
        static double SnapDiagonal(double d)
        {
            var common = new[] { 10.1, 10.5, 11.6, 12, 12.3, 12.4, 12.5, 13, 13.3, 13.4, 13.5, 13.6, 13.8,
                                 14, 14.2, 14.5, 15, 15.3, 15.6, 16, 16.1, 17, 17.3, 18 };
            // Snaps to the nearest common size within 0.2 inch. For example, 15.55 becomes 15.6. A
            // diagonal with no close size is rounded instead, so 19.04 stays 19.0.
            double best = 0, bestErr = 0.20;
            foreach (var v in common)
            {
                double err = Math.Abs(v - d);
                if (err < bestErr) { best = v; bestErr = err; }
            }
            return best > 0 ? best : Math.Round(d, 1);
        }

        // ---------- battery ----------

        static void ReadBattery(Dictionary<string, object> report)
        {
            // Capacities are summed across all batteries, while cycles keep the highest
            // per-battery count and chemistry the first one reported.
            long design = 0, full = 0, cycles = 0; string chem = null; int n = 0;
            // A fresh GUID in the name keeps each scan's report file separate; the finally block
            // below deletes it.
            var tmp = Path.Combine(Path.GetTempPath(), "torsavex-battery-" + Guid.NewGuid().ToString("N") + ".xml");
            try
            {
                using (var p = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    Path.Combine(Environment.SystemDirectory, "powercfg.exe"),
                    "/batteryreport /xml /output \"" + tmp + "\"")
                { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true }))
                {
                    // Standard output is drained and discarded; the wait is then capped at 20
                    // seconds.
                    p.StandardOutput.ReadToEnd();
                    p.WaitForExit(20000);
                }
                if (File.Exists(tmp))
                {
                    var doc = new XmlDocument();
                    doc.Load(tmp);
                    // local-name() matches the elements whatever XML namespace the report uses.
                    foreach (XmlNode node in doc.SelectNodes("//*[local-name()='Batteries']/*[local-name()='Battery']"))
                    {
                        n++;
                        design += XmlLong(node, "DesignCapacity");
                        full += XmlLong(node, "FullChargeCapacity");
                        cycles = Math.Max(cycles, XmlLong(node, "CycleCount"));
                        if (chem == null) chem = XmlText(node, "Chemistry");
                    }
                }
            }
            catch (Exception) { }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception) { } }

            if (n == 0)
            {
                // WMI fallback for machines where powercfg produced nothing readable.
                try
                {
                    // WMI rows are counted by full-charge capacity, so design or cycle rows alone
                    // still leave n at 0.
                    foreach (var o in Query("root\\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity")) { full += Long(o, "FullChargedCapacity"); n++; }
                    foreach (var o in Query("root\\wmi", "SELECT DesignedCapacity FROM BatteryStaticData")) design += Long(o, "DesignedCapacity");
                    foreach (var o in Query("root\\wmi", "SELECT CycleCount FROM BatteryCycleCount")) cycles = Math.Max(cycles, Long(o, "CycleCount"));
                }
                catch (Exception) { }
            }

            // No battery, or no positive full-charge capacity, sets "battery" to null.
            if (n == 0 || full <= 0) { report["battery"] = null; return; }

            var b = new Dictionary<string, object>();
            b["count"] = n;
            // Capacities are treated as milliwatt-hours; for example, 52340 gives 52.3 Wh.
            b["full_wh"] = Math.Round(full / 1000.0, 1);
            if (design > 0)
            {
                b["design_wh"] = Math.Round(design / 1000.0, 1);
                // Health is full over design, capped at 100. For example, 45000 over 50000 gives
                // 90, and 52000 over 50000 gives 104, shown as 100.
                int pct = (int)Math.Round(100.0 * full / design);
                b["health_percent"] = Math.Min(100, pct);
            }
            int health = b.ContainsKey("health_percent") ? (int)b["health_percent"] : 100;
            // A zero cycle count is reported only when health is at least 97 or no design figure
            // exists. For example, 0 cycles at 90% health gives null.
            b["cycle_count"] = cycles > 0 || health >= 97 ? (object)(int)cycles : null;
            if (!Blank(chem)) b["chemistry"] = chem;
            report["battery"] = b;
        }

        // ---------- wireless ----------

        static void ReadWireless(Dictionary<string, object> report)
        {
            var net = new Dictionary<string, object>();
            string wifiName = null, wwanName = null;
            // Only hardware adapters count. The first medium-9 adapter names Wi-Fi, and the first
            // medium-8 adapter is captured separately.
            foreach (var o in Query("root\\StandardCimv2", "SELECT InterfaceDescription, NdisPhysicalMedium, HardwareInterface FROM MSFT_NetAdapter"))
            {
                long med = Long(o, "NdisPhysicalMedium");
                bool hw = false;
                try { hw = Convert.ToBoolean(o["HardwareInterface"]); } catch (Exception) { }
                if (!hw) continue;
                if (med == 9 && wifiName == null) wifiName = Str(o, "InterfaceDescription");
                if (med == 8 && wwanName == null) wwanName = Str(o, "InterfaceDescription");
            }

            // netsh reports the highest 802.11 standard the installed driver supports.
            string drivers = RunText("netsh.exe", "wlan show drivers");
            string wifi = null, ieee = null;
            // Checked from newest to oldest, so a driver listing several standards reports the
            // highest one.
            if (drivers.Contains("802.11be")) { wifi = "Wi-Fi 7"; ieee = "802.11be"; }
            else if (drivers.Contains("802.11ax")) { wifi = "Wi-Fi 6"; ieee = "802.11ax"; }
            else if (drivers.Contains("802.11ac")) { wifi = "Wi-Fi 5"; ieee = "802.11ac"; }
            else if (drivers.Contains("802.11n")) { wifi = "Wi-Fi 4"; ieee = "802.11n"; }

            string w = wifiName ?? "";
            // Adapter names can override netsh. Names in the Wi-Fi 7 pattern always win. 6E names
            // upgrade only an absent or plain Wi-Fi 6 result. Generic Wi-Fi 6 names apply only
            // when nothing was found.
            if (Regex.IsMatch(w, "Wi-?Fi 7|BE20\\d|FastConnect 7800|MT7925", RegexOptions.IgnoreCase))
            { wifi = "Wi-Fi 7"; ieee = "802.11be"; }
            else if (Regex.IsMatch(w, "6E|AX21[01]|AX411|MT7922|WCN6855|FastConnect 6900|RTL8852CE", RegexOptions.IgnoreCase)
                     && (wifi == null || wifi == "Wi-Fi 6")) { wifi = "Wi-Fi 6E"; ieee = "802.11ax"; }
            else if (wifi == null && Regex.IsMatch(w, "Wi-?Fi 6|\\bAX\\d", RegexOptions.IgnoreCase)) { wifi = "Wi-Fi 6"; ieee = "802.11ax"; }

            // An adapter name or a detected standard is enough to write the Wi-Fi entry; the
            // adapter field may then be null.
            if (wifiName != null || wifi != null)
            {
                var wm = new Dictionary<string, object>();
                wm["adapter"] = wifiName == null ? null : Regex.Replace(Regex.Replace(wifiName, "\\((R|TM)\\)", "", RegexOptions.IgnoreCase),
                    "\\s{2,}", " ").Trim();
                wm["standard"] = wifi;
                wm["ieee"] = ieee;
                net["wifi"] = wm;
            }
            else net["wifi"] = null;

            object btLmp = null;
            bool btFound = false;
            foreach (var d in Pnp())
            {
                if (!Eq(d["class"], "Bluetooth")) continue;
                string id = d["id"].ToUpperInvariant();
                if (id.StartsWith("BTH", StringComparison.Ordinal) || id.StartsWith("SWD", StringComparison.Ordinal) ||
                    id.StartsWith("ROOT", StringComparison.Ordinal)) continue; // skip HID, enumerator and virtual pseudo-devices
                // Reads the vendor-specific property key that this code treats as the controller's
                // LMP number; null when it is absent or the lookup fails.
                object lmp = DeviceProp(d["id"], "{A92F26CA-EDA7-4B1D-9DB2-27B68AA5A2EB} 4");
                // Set before the LMP check, so Bluetooth hardware without a readable LMP still
                // appears, with a null version. The first device with an LMP ends the search.
                btFound = true;
                if (lmp != null) { btLmp = LmpToVersion(ToInt(lmp)); break; }
            }
            if (btFound)
            {
                var bt = new Dictionary<string, object>();
                bt["version"] = btLmp;
                net["bluetooth"] = bt;
            }
            else net["bluetooth"] = null;

            // NFC: Proximity class, or "NFC" in the device name.
            bool nfc = false;
            string scr = null;
            string mbb = null;
            // One pass over the cached device list checks NFC, smart-card readers and mobile
            // broadband; the first match names each of the last two.
            foreach (var d in Pnp())
            {
                string cls = d["class"], name = d["name"];
                if (Eq(cls, "Proximity") || Regex.IsMatch(name, "\\bNFC\\b|NearField|Near Field", RegexOptions.IgnoreCase)) nfc = true;
                if (Eq(cls, "SmartCardReader") && scr == null && !Regex.IsMatch(name, "Virtual", RegexOptions.IgnoreCase)) scr = name;
                if (mbb == null && Regex.IsMatch(name, "Mobile Broadband|WWAN|Snapdragon X\\d+|Fibocom|Quectel|Sierra Wireless|Telit|5G Modem|LTE Modem", RegexOptions.IgnoreCase)
                    && !Regex.IsMatch(d["id"], "^(SWD|ROOT)\\\\", RegexOptions.IgnoreCase)) mbb = name;
            }

            net["nfc"] = nfc;
            net["smart_card_reader"] = scr != null;
            if (mbb != null)
            {
                var m = new Dictionary<string, object>();
                m["name"] = mbb;
                // Names matching the 5G pattern are labelled "5G"; every other detected modem is
                // labelled "4G LTE".
                m["generation"] = Regex.IsMatch(mbb, "5G|X55|X6\\d|X7\\d|FM350|RM5\\d\\d|EM9\\d|FM160|5000",
                    RegexOptions.IgnoreCase) ? "5G" : "4G LTE";
                net["mobile_broadband"] = m;
            }
            else net["mobile_broadband"] = null;
            report["wireless"] = net;
        }

        /// <summary>
        /// The LMP number indexes the version table; for example, 12 gives "5.3" and 9 gives "5.0".
        /// Negative or too-large values give null.
        /// </summary>
        static string LmpToVersion(int lmp)
        {
            var map = new[] { "1.0", "1.1", "1.2", "2.0", "2.1", "3.0", "4.0", "4.1", "4.2", "5.0", "5.1", "5.2", "5.3", "5.4", "6.0", "6.1" };
            return lmp >= 0 && lmp < map.Length ? map[lmp] : null;
        }

        // ---------- keyboard, cameras, sign-in ----------

        static void ReadKeyboard(Dictionary<string, object> report)
        {
            var layouts = new List<object>();
            using (var preload = Registry.CurrentUser.OpenSubKey("Keyboard Layout\\Preload"))
            using (var subs = Registry.CurrentUser.OpenSubKey("Keyboard Layout\\Substitutes"))
            {
                if (preload != null)
                {
                    // Preload value names are ordered numerically ("1", "2", …), and non-numeric
                    // names sort as 99, after all the usual entries.
                    var kl = preload.GetValueNames().OrderBy(n => { int x; return int.TryParse(n, out x) ? x : 99; });
                    foreach (string n in kl)
                    {
                        string klid = preload.GetValue(n) as string;
                        if (string.IsNullOrEmpty(klid)) continue;
                        // A substitute layout ID is preferred when one exists, with the preload ID
                        // itself as fallback.
                        string sub = subs != null ? subs.GetValue(klid) as string : null;
                        string name = LayoutName(sub) ?? LayoutName(klid);
                        // Each display name is added once, keeping the first position it appeared
                        // in.
                        if (name != null && !layouts.Contains(name)) layouts.Add(name);
                    }
                }
            }
            var k = new Dictionary<string, object>();
            // The first layout becomes the primary one; with none found, neither key is written.
            if (layouts.Count > 0) { k["layout"] = layouts[0]; k["layouts"] = layouts; }
            int kt = Native.KeyboardType;
            // Only hardware keyboard types 7 and 8 are named; other types write no hardware key.
            if (kt == 7) k["hardware"] = "Japanese"; else if (kt == 8) k["hardware"] = "Korean";
            report["keyboard"] = k;
        }

        /// <summary>
        /// Returns the "Layout Text" of the layout ID under the machine's keyboard layouts key, or
        /// null when the ID is empty or unknown.
        /// </summary>
        static string LayoutName(string klid)
        {
            if (string.IsNullOrEmpty(klid)) return null;
            using (var k = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\Keyboard Layouts\\" + klid))
                return k == null ? null : k.GetValue("Layout Text") as string;
        }

        /// <summary>
        /// Cameras are detected from PnP Camera and Image devices minus virtual or scanner names,
        /// and fingerprint and face sign-in from Biometric device names. The camera with the most
        /// pixels from Camera.List fills in the resolution. Face sign-in implies an IR camera.
        /// </summary>
        static void ReadCameras(Dictionary<string, object> report)
        {
            var cameras = new List<string>();
            bool ir = false, face = false, finger = false;
            foreach (var d in Pnp())
            {
                string cls = d["class"], name = d["name"];
                if (Eq(cls, "Camera") || Eq(cls, "Image"))
                {
                    if (Regex.IsMatch(name, "Virtual|OBS|Snap Camera|Broadcast|Camo|DroidCam|Iriun|XSplit|ManyCam|Scanner|Printer",
                        RegexOptions.IgnoreCase)) continue;
                    if (Regex.IsMatch(name, "\\bIR\\b|Infrared", RegexOptions.IgnoreCase)) ir = true;
                    cameras.Add(name);
                }
                if (Eq(cls, "Biometric"))
                {
                    // A face match takes priority over fingerprint for the same device, so one
                    // biometric device never sets both flags.
                    if (Regex.IsMatch(name, "Facial|Face", RegexOptions.IgnoreCase)) face = true;
                    else if (Regex.IsMatch(name, "Fingerprint|Synaptics|Goodix|ELAN|Validity|FPC|Egis", RegexOptions.IgnoreCase)) finger = true;
                }
            }
            if (face) ir = true;

            var cam = new Dictionary<string, object>();
            cam["webcam"] = cameras.Count > 0;
            // The first distinct non-IR name becomes the webcam name.
            var named = cameras.Where(n => !Regex.IsMatch(n, "\\bIR\\b|Infrared", RegexOptions.IgnoreCase)).Distinct().ToList();
            if (named.Count > 0) cam["webcam_name"] = named[0];

            // The long multiplication avoids int overflow; the mode with the largest width times
            // height wins. A hit also sets webcam true even if the PnP scan found nothing.
            var best = Camera.List().OrderByDescending(m => (long)m.Width * m.Height).FirstOrDefault();
            if (best != null)
            {
                cam["webcam"] = true;
                if (!cam.ContainsKey("webcam_name")) cam["webcam_name"] = best.Name;
                cam["webcam_width"] = best.Width;
                cam["webcam_height"] = best.Height;
            }

            cam["ir_camera"] = ir;
            cam["face_sign_in"] = face;
            cam["fingerprint"] = finger;
            report["camera"] = cam;
        }

        // ---------- windows ----------

        static void ReadWindows(Dictionary<string, object> report)
        {
            var win = new Dictionary<string, object>();
            foreach (var o in Cim("SELECT Caption, BuildNumber, OSArchitecture FROM Win32_OperatingSystem"))
            {
                string caption = Str(o, "Caption") ?? "";
                // Removes a leading vendor word and a trailing "Insider Preview" or "Evaluation"
                // from the caption.
                caption = Regex.Replace(caption, "^Microsoft\\s+", "");
                caption = Regex.Replace(caption, "\\s+(Insider Preview|Evaluation)$", "", RegexOptions.IgnoreCase);
                win["edition"] = caption.Trim();
                win["build"] = Str(o, "BuildNumber");
                win["architecture"] = Str(o, "OSArchitecture");
            }
            try
            {
                // DisplayVersion is read separately; a missing key or a read error leaves
                // "version" absent.
                using (var v = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion"))
                    if (v != null) win["version"] = v.GetValue("DisplayVersion") as string;
            }
            catch (Exception) { }

            object activated = null;
            try
            {
                // Checks every licensed product of the given application that has a partial
                // product key. activated stays null when no row exists or the query fails. It
                // becomes true on the first row with LicenseStatus 1, and otherwise holds false
                // from the last row.
                foreach (var o in Cim("SELECT LicenseStatus FROM SoftwareLicensingProduct WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL"))
                {
                    activated = Long(o, "LicenseStatus") == 1;
                    if ((bool)activated) break;
                }
            }
            catch (Exception) { }
            win["activated"] = activated;
            report["windows"] = win;

            var sec = new Dictionary<string, object>();
            var managed = new List<object>();

            // dsregcmd reports the Entra / Azure AD join that organisations issue, which Win32_ComputerSystem misses.
            string ds = RunText(Path.Combine(Environment.SystemDirectory, "dsregcmd.exe"), "/status");
            if (Regex.IsMatch(ds, "AzureAdJoined\\s*:\\s*YES", RegexOptions.IgnoreCase)) managed.Add("Microsoft Entra ID (work or school)");
            if (Regex.IsMatch(ds, "EnterpriseJoined\\s*:\\s*YES", RegexOptions.IgnoreCase)) managed.Add("Enterprise join");

            // The WMI domain flag is consulted only when dsregcmd did not already report a domain
            // join.
            bool domain = Regex.IsMatch(ds, "DomainJoined\\s*:\\s*YES", RegexOptions.IgnoreCase);
            if (!domain)
                foreach (var o in Cim("SELECT PartOfDomain FROM Win32_ComputerSystem"))
                    try { domain = Convert.ToBoolean(o["PartOfDomain"]); } catch (Exception) { }
            if (domain) managed.Add("Company domain");

            try
            {
                // A non-blank tenant ID under the provisioning key counts as Autopilot assignment.
                using (var ap = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Provisioning\\Diagnostics\\Autopilot"))
                    if (ap != null && !Blank(ap.GetValue("CloudAssignedTenantId") as string)) managed.Add("Windows Autopilot");
            }
            catch (Exception) { }
            try
            {
                using (var en = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Enrollments"))
                    if (en != null)
                    {
                        // One enrollment with the listed provider ID is enough; the loop stops at
                        // the first one.
                        foreach (string id in en.GetSubKeyNames())
                        {
                            using (var k = en.OpenSubKey(id))
                                if (k != null && "MS DM Server".Equals(k.GetValue("ProviderID") as string, StringComparison.OrdinalIgnoreCase))
                                { managed.Add("Device management (MDM)"); break; }
                        }
                    }
            }
            catch (Exception) { }

            sec["managed"] = managed.Count > 0;
            // Distinct keeps each label once; managed is true as soon as any source added a label.
            sec["managed_by"] = managed.Distinct().ToList();
            sec["bitlocker"] = BitLockerState();
            report["security"] = sec;
        }

        /// <summary>
        /// Reads the system drive's BitLocker protection value through the Shell COM object on a
        /// separate STA thread. The wait is capped at 10 seconds, and the result stays "unknown" if
        /// the thread has not finished, fails, or returns an unlisted value.
        /// </summary>
        static string BitLockerState()
        {
            string result = "unknown";
            var t = new System.Threading.Thread(() =>
            {
                try
                {
                    var shellApp = Type.GetTypeFromProgID("Shell.Application");
                    object app = Activator.CreateInstance(shellApp);
                    string drive = Path.GetPathRoot(Environment.SystemDirectory);
                    object folder = shellApp.InvokeMember("NameSpace", System.Reflection.BindingFlags.InvokeMethod, null, app, new object[] { drive });
                    object item = folder.GetType().InvokeMember("Self", System.Reflection.BindingFlags.GetProperty, null, folder, null);
                    object prot = item.GetType().InvokeMember("ExtendedProperty", System.Reflection.BindingFlags.InvokeMethod,
                        null, item, new object[] { "System.Volume.BitLockerProtection" });
                    // A null property becomes -1, which matches no case and leaves "unknown".
                    int v = prot == null ? -1 : Convert.ToInt32(prot);
                    switch (v)
                    {
                        case 1: case 3: case 5: case 6: result = "on"; break;
                        case 2: case 4: result = "off"; break;
                        case 0: result = "not available"; break;
                    }
                }
                catch (Exception) { }
            });
            t.SetApartmentState(System.Threading.ApartmentState.STA);
            t.Start();
            t.Join(10000);
            return result;
        }

        // ---------- WMI / registry helpers ----------

        static List<ManagementObject> Query(string scope, string wql)
        {
            var list = new List<ManagementObject>();
            // Each query waits up to 20 seconds. Exceptions are not caught here, so a failing
            // query ends the calling step and becomes a note.
            var opts = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(20), ReturnImmediately = false };
            // Results are copied into a list before the searcher is disposed.
            using (var searcher = new ManagementObjectSearcher(new ManagementScope(scope), new ObjectQuery(wql), opts))
                foreach (ManagementObject o in searcher.Get()) list.Add(o);
            return list;
        }

        /// <summary>
        /// The default CIM namespace, used for the Win32_ classes.
        /// </summary>
        static List<ManagementObject> Cim(string wql) { return Query("root\\cimv2", wql); }

        /// <summary>
        /// Missing names, classes or IDs become "" so callers can run regexes and comparisons
        /// without null checks.
        /// </summary>
        static List<Dictionary<string, string>> Pnp()
        {
            if (pnpCache != null) return pnpCache;
            var list = new List<Dictionary<string, string>>();
            foreach (var o in Cim("SELECT Name, PNPClass, DeviceID FROM Win32_PnPEntity"))
            {
                var d = new Dictionary<string, string>();
                d["name"] = Str(o, "Name") ?? "";
                d["class"] = Str(o, "PNPClass") ?? "";
                d["id"] = Str(o, "DeviceID") ?? "";
                list.Add(d);
            }
            pnpCache = list;
            return list;
        }

        // Device properties (PCIe links, parent device) are read through the PnP WMI class.
        static Dictionary<string, object> DeviceProps(string pnpId, params string[] keys)
        {
            var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // Doubles backslashes and escapes quotes for a WQL string literal. For example,
            // "PCI\VEN_1234&DEV_5678\3&abc&0" becomes "PCI\\VEN_1234&DEV_5678\\3&abc&0".
            string esc = pnpId.Replace("\\", "\\\\").Replace("'", "\\'");
            foreach (ManagementObject o in Cim("SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID='" + esc + "'"))
            {
                var p = o.GetMethodParameters("GetDeviceProperties");
                p["devicePropertyKeys"] = keys;
                var res = o.InvokeMethod("GetDeviceProperties", p, null);
                var props = res == null ? null : res["deviceProperties"] as ManagementBaseObject[];
                if (props == null) break;
                for (int i = 0; i < props.Length; i++)
                {
                    object data = null;
                    try { data = props[i]["Data"]; } catch (Exception) { }
                    if (data == null) continue;
                    string key = Str(props[i], "KeyName");
                    // Results are stored under their returned KeyName. A blank name falls back to
                    // the requested key at the same position, and null data is skipped.
                    result[Blank(key) && i < keys.Length ? keys[i] : key] = data;
                    // With a single requested key, the data is also stored under that exact name
                    // so Get finds it even if KeyName differs.
                    if (keys.Length == 1) result[keys[0]] = data;
                }
                // Only the first matching device is queried.
                break;
            }
            return result;
        }

        /// <summary>
        /// Any failure, including an invalid ID, returns null instead of throwing.
        /// </summary>
        static object DeviceProp(string pnpId, string key)
        {
            try { return Get(DeviceProps(pnpId, key), key); }
            catch (Exception) { return null; }
        }

        static object Get(Dictionary<string, object> d, string key)
        {
            object v;
            return d != null && d.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>
        /// Starts the tool hidden and returns its standard output. Any failure to start or read
        /// gives "", so callers' text checks simply find nothing. The wait after reading is capped
        /// at 15 seconds.
        /// </summary>
        static string RunText(string exe, string args)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo(exe, args)
                {
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                using (var p = System.Diagnostics.Process.Start(psi))
                {
                    string o = p.StandardOutput.ReadToEnd();
                    p.WaitForExit(15000);
                    return o ?? "";
                }
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Returns the property as trimmed text, or null when it is missing, null, or its lookup
        /// throws.
        /// </summary>
        static string Str(ManagementBaseObject o, string prop)
        {
            try { object v = o[prop]; return v == null ? null : v.ToString().Trim(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns 0 for a missing, null or unconvertible property, so 0 means "not reported"
        /// throughout the scanner.
        /// </summary>
        static long Long(ManagementBaseObject o, string prop)
        {
            try { object v = o[prop]; return v == null ? 0 : Convert.ToInt64(v); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Same 0 fallback as Long, for loosely typed device property data.
        /// </summary>
        static int ToInt(object v) { try { return v == null ? 0 : Convert.ToInt32(v); } catch (Exception) { return 0; } }

        /// <summary>
        /// Parses the child element's text with the invariant culture; a missing or non-numeric
        /// value gives 0.
        /// </summary>
        static long XmlLong(XmlNode n, string child)
        {
            long v;
            return long.TryParse(XmlText(n, child), NumberStyles.Integer, Inv, out v) ? v : 0;
        }

        /// <summary>
        /// Matches the child by local name, ignoring namespaces, and returns its trimmed inner text
        /// or null.
        /// </summary>
        static string XmlText(XmlNode n, string child)
        {
            XmlNode c = n.SelectSingleNode("*[local-name()='" + child + "']");
            return c == null ? null : c.InnerText.Trim();
        }

        /// <summary>
        /// Treats null, empty and whitespace-only strings alike.
        /// </summary>
        static bool Blank(string s) { return string.IsNullOrWhiteSpace(s); }
        /// <summary>
        /// An ordinal, case-insensitive comparison, used for PnP class names.
        /// </summary>
        static bool Eq(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }
    }
}
