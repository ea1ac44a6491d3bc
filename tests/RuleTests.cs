/*
 * Checks the scanner's cleaning and decision rules. Every case starts from a fresh Laptop, changes
 * only the WMI instances, registry values or saved tool output its rule reads, then runs Scan or
 * Report and asserts on the values that come back. Report sections arrive as nested
 * Dictionary<string, object> and List<object> values and are read through the D and L casts, so a
 * change to those shapes fails the tests at the cast rather than at an assertion. Small builders
 * turn the recurring inputs into the laptop's data before the scan: identity strings, memory
 * modules, NVMe health logs and panel sizes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace FennoNo.Tests
{
    /// <summary>
    /// The rules and branches the jobs rest on, each group on a laptop that differs from the
    /// sample only where its cases need it.
    /// </summary>
    public class RuleTests
    {
        const string Cim = "root\\cimv2", Storage = "root\\Microsoft\\Windows\\Storage";

        /// <summary>
        /// Throws InvalidCastException when a report value isn't a Dictionary&lt;string,
        /// object&gt;, so a wrong shape fails the test before any assertion runs.
        /// </summary>
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        /// <summary>
        /// A report list must be a List&lt;object&gt; whose items are all dictionaries; each item
        /// is cast so LINQ can read its keys.
        /// </summary>
        static List<Dictionary<string, object>> L(object o) { return ((List<object>)o).Select(D).ToList(); }

        /// <summary>
        /// Only the identity fields change from the sample, and the full scan is returned before
        /// the laptop is disposed. serial defaults to a genuine-looking value, so only the cases
        /// that pass one exercise the serial rules.
        /// </summary>
        static ScanResult Device(string manufacturer, string model, string version, string family, string serial = "PF4XK2ZT")
        {
            using (var lap = new Laptop())
            {
                lap.Set("Win32_ComputerSystem", "Manufacturer", manufacturer);
                lap.Set("Win32_ComputerSystem", "Model", model);
                lap.Set("Win32_ComputerSystem", "SystemFamily", family);
                lap.Set("Win32_ComputerSystemProduct", "Version", version);
                lap.Set("Win32_BIOS", "SerialNumber", serial);
                return lap.Scan();
            }
        }

        /// <summary>
        /// Both helpers read with as string, so a value of another type compares as null instead of
        /// throwing.
        /// </summary>
        static string Model(ScanResult s) { return D(s.Report["device"])["model"] as string; }

        static string Brand(ScanResult s) { return D(s.Report["device"])["manufacturer"] as string; }

        [Fact]
        public void BrandAndModelCleaningAndPlaceholderSerials()
        {
            // The brand prefix and the trailing Notebook PC are removed from the model, and the
            // family string, though set, doesn't replace it.
            var hp = Device("HP", "HP EliteBook 840 G8 Notebook PC", "", "103C_5336AN HP EliteBook");
            Assert.Equal("HP", Brand(hp));
            Assert.Equal("EliteBook 840 G8", Model(hp));
            // The long form of the same maker name is shortened to the same brand.
            Assert.Equal("HP", Brand(Device("Hewlett-Packard", "HP ProBook 450 G7", "", "")));

            // Lenovo's version string wins unless it is a filler; then the family replaces the code.
            Assert.Equal("ThinkPad X1 Carbon Gen 11", Model(Device("LENOVO", "21HM006FUS", "ThinkPad X1 Carbon Gen 11", "")));
            Assert.Equal("ThinkPad T14 Gen 4", Model(Device("LENOVO", "21HD003XUS", "None", "ThinkPad T14 Gen 4")));

            // The long company name becomes the short brand. In the model, the brand word goes and
            // the repeated code after the underscore is dropped, while version 1.0 and the family
            // are ignored.
            var asus = Device("ASUSTeK COMPUTER INC.", "ASUS Zenbook UX425EA_UX425EA", "1.0", "Zenbook");
            Assert.Equal("ASUS", Brand(asus));
            Assert.Equal("Zenbook UX425EA", Model(asus));
            // When the part after the underscore is a generic tail, the model is the code before
            // it.
            Assert.Equal("UX425EA", Model(Device("ASUSTeK COMPUTER INC.", "UX425EA_ASUSLaptop", "1.0", "")));

            // A name with a CO. suffix is reported title-cased without the suffix, while an
            // unlisted lower-case name comes back upper-cased.
            Assert.Equal("Clevo", Brand(Device("CLEVO CO.", "NV40MZ", "", "")));
            Assert.Equal("ABC", Brand(Device("abc", "X1", "", "")));
            // Empty identity fields and a firmware filler serial give brand Unknown, no serial
            // hash and no serial_last4 key at all.
            var none = Device("", "", "", "", "To be filled by O.E.M.");
            Assert.Equal("Unknown", Brand(none));
            Assert.Null(none.SerialHash);
            Assert.False(none.Local.ContainsKey("serial_last4"));
            // A serial of 0000 is treated as a placeholder too and gets no hash.
            Assert.Null(Device("LENOVO", "21KV001XUS", "", "", "0000").SerialHash);
            // A genuine serial that merely begins with a zero is kept.
            Assert.Equal("6985", Device("LENOVO", "21KV001XUS", "", "", "0471236985").Local["serial_last4"]);
            // Trimmed and upper-cased before hashing; the brand takes part in the hash.
            var dell = Device("Dell Inc.", "Latitude 5440", "", "", " abc1234 ");
            Assert.Equal(Device("Dell Inc.", "Latitude 5440", "", "", "ABC1234").SerialHash, dell.SerialHash);
            Assert.NotEqual(Device("HP", "Latitude 5440", "", "", "ABC1234").SerialHash, dell.SerialHash);
            // serial_last4 is taken after trimming: " abc1234 " becomes ABC1234, whose last four
            // characters are 1234.
            Assert.Equal("1234", dell.Local["serial_last4"]);
        }

        [Fact]
        public void CpuNameCleaning()
        {
            // Each raw Win32_Processor name maps to its expected clean form. Trademarks, clock
            // speeds, generation prefixes, core counts and integrated graphics are removed, and
            // the Snapdragon names gain the Qualcomm prefix.
            var names = new Dictionary<string, string>
            {
                { "11th Gen Intel(R) Core(TM) i7-1165G7 @ 2.80GHz", "Intel Core i7-1165G7" },
                { "AMD Ryzen 7 7840U w/ Radeon 780M Graphics", "AMD Ryzen 7 7840U" },
                { "AMD Ryzen 9 7945HX 16-Core Processor", "AMD Ryzen 9 7945HX" },
                { "Snapdragon(R) X Elite - X1E78100 - Qualcomm(R) Oryon(TM) CPU", "Qualcomm Snapdragon X Elite X1E78100" },
                { "Snapdragon (TM) 8cx Gen 3 @ 3.0 GHz", "Qualcomm Snapdragon 8cx Gen 3" }
            };
            // A new laptop for each name, so every case starts from the sample processor.
            foreach (var n in names)
                using (var lap = new Laptop())
                {
                    lap.Set("Win32_Processor", "Name", n.Key);
                    Assert.Equal(n.Value, lap.Report("cpu")["name"]);
                }
        }

        [Fact]
        public void GpusByVendorAndNameWithVram()
        {
            using (var lap = new Laptop())
            {
                // The sample's controllers are removed first, so the report can only hold the
                // adapters added here.
                lap.Remove("Win32_VideoController");
                Action<string, string, string> gpu = (name, ram, pnp) =>
                    lap.Add(Cim, "Win32_VideoController", "Name", "string", name, "AdapterRAM", "uint32", ram, "PNPDeviceID", "string", pnp);
                gpu("AMD Radeon 780M Graphics", "536870912", "PCI\\VEN_1002&DEV_15BF");
                gpu("AMD Radeon RX 7600S", "4293918720", "PCI\\VEN_1002&DEV_7480");
                gpu("Intel(R) Arc(TM) A370M Graphics", "2147479552", "PCI\\VEN_8086&DEV_5693");
                gpu("Intel(R) Iris(R) Xe Graphics", "1073741824", "PCI\\VEN_8086&DEV_9A49");
                gpu("Qualcomm(R) Adreno(TM) X1-85 GPU", "536870912", "ACPI\\VEN_QCOM&DEV_0C36");
                gpu("NVIDIA RTX 2000 Ada Generation Laptop GPU", "4293918720", "PCI\\VEN_10DE&DEV_28B8");
                // A virtual display adapter with AdapterRAM 0 is expected to be left out, which is
                // why six of the seven come back.
                gpu("Parsec Virtual Display Adapter", "0", "PCI\\VEN_1AB8&DEV_0001");
                var gpus = L(lap.Scan().Report["gpus"]);
                // Dedicated GPUs come first and integrated ones after, each group in the order the
                // adapters were added, with (R) and (TM) removed from names.
                Assert.Equal(new[] { "AMD Radeon RX 7600S", "Intel Arc A370M Graphics", "NVIDIA RTX 2000 Ada Generation Laptop GPU",
                    "AMD Radeon 780M Graphics", "Intel Iris Xe Graphics", "Qualcomm Adreno X1-85 GPU" }, gpus.Select(g => g["name"]));
                Assert.Equal(new object[] { false, false, false, true, true, true }, gpus.Select(g => g["integrated"]));
                // AdapterRAM where the registry has no entry of that name, the registry's size where it has.
                Assert.Equal(new object[] { 4, 2, 8 }, gpus.Take(3).Select(g => g["vram_gb"]));
            }
        }

        /// <summary>
        /// Replaces every memory module with the given ones, each a flat list of name, type and
        /// value triples for Laptop.Add, and returns the memory section.
        /// </summary>
        static Dictionary<string, object> Memory(Laptop lap, params string[][] modules)
        {
            lap.Remove("Win32_PhysicalMemory");
            foreach (var m in modules) lap.Add(Cim, "Win32_PhysicalMemory", m);
            return lap.Report("memory");
        }

        /// <summary>
        /// Every module is 8589934592 bytes, 8 GiB. An empty total or data width gives no width,
        /// which the ECC rule treats as unknown.
        /// </summary>
        static string[] Module(string type, string speed, string form, string total = "", string data = "")
        {
            return new[] { "Capacity", "uint64", "8589934592", "ConfiguredClockSpeed", "uint32", speed, "SMBIOSMemoryType", "uint32", type,
                "FormFactor", "uint16", form, "TotalWidth", "uint16", total, "DataWidth", "uint16", data };
        }

        [Fact]
        public void MemoryTypeLayoutAndEcc()
        {
            using (var lap = new Laptop())
            {
                // LPDDR is soldered even in a slot form; without widths the array tells ECC.
                lap.Set("Win32_PhysicalMemoryArray", "MemoryErrorCorrection", "6");
                // Three 8 GiB modules give total_gb 24, because the third, with type, speed and
                // form all 0, still counts. speed_mts is the lowest non-zero speed, 7467 rather
                // than 7500.
                var m = Memory(lap, Module("35", "7467", "12"), Module("35", "7500", "12"), Module("0", "0", "0"));
                Assert.Equal("LPDDR5X", m["type"]);
                Assert.Equal(7467, m["speed_mts"]);
                Assert.Equal(24, m["total_gb"]);
                Assert.Equal(true, m["ecc"]);
                Assert.Equal(false, m["upgradeable"]);
                Assert.Equal("soldered", m["layout"]);
                // A soldered-only layout omits slots_total altogether, unlike the third case,
                // where the key is present and null.
                Assert.False(m.ContainsKey("slots_total"));
            }
            using (var lap = new Laptop())
            {
                // Widths known and equal: no ECC, whatever the array says.
                lap.Set("Win32_PhysicalMemoryArray", "MemoryErrorCorrection", "6");
                // speed_mts is the slower module's 2666. One SO-DIMM (form 12) and one module of
                // unknown form give the mixed layout, with one slot used of two.
                var m = Memory(lap, Module("26", "3200", "12", "64", "64"), Module("26", "2666", "0", "64", "64"));
                Assert.Equal("DDR4", m["type"]);
                Assert.Equal(2666, m["speed_mts"]);
                Assert.Equal(false, m["ecc"]);
                Assert.Equal("soldered + slot", m["layout"]);
                Assert.Equal(2, m["slots_total"]);
                Assert.Equal(1, m["slots_used"]);
                Assert.Equal(new[] { "SO-DIMM", "unknown" }, L(m["modules"]).Select(x => x["form"]));
            }
            using (var lap = new Laptop())
            {
                // With the memory array gone, ECC must come from the widths: TotalWidth 72 against
                // DataWidth 64 leaves 8 extra bits, so ecc is true, and slots_total is null. The
                // two modules' types differ, yet the report says DDR4.
                lap.Remove("Win32_PhysicalMemoryArray");
                var m = Memory(lap, Module("26", "3200", "8", "72", "64"), Module("30", "4266", "8", "64", "64"));
                Assert.Equal(true, m["ecc"]);
                Assert.Equal("DDR4", m["type"]);
                Assert.Equal("slots", m["layout"]);
                Assert.Null(m["slots_total"]);
            }
        }

        /// <summary>
        /// Builds a 512-byte NVMe SMART / Health Information log as space-separated hex. Byte 0
        /// holds the critical warning flags, byte 3 the available spare percent, byte 4 its
        /// threshold (fixed at 10), byte 5 the percentage used, and byte 160 onward the media error
        /// count.
        /// </summary>
        static string Log(int criticalWarning, int spare, int used, long mediaErrors)
        {
            var log = new byte[512];
            log[0] = (byte)criticalWarning;
            log[3] = (byte)spare;
            log[4] = 10;
            log[5] = (byte)used;
            // The long is written as 8 bytes in machine byte order, filling only the low half of
            // the 16-byte media error field.
            BitConverter.GetBytes(mediaErrors).CopyTo(log, 160);
            return string.Join(" ", log.Select(b => b.ToString("X2")));
        }

        [Fact]
        public void StorageHealthBusesAndSizeLabels()
        {
            using (var lap = new Laptop())
            {
                // Every disk has MediaType 0 (unspecified), so media must be decided otherwise.
                // BusType 17 is NVMe, 11 SATA, 7 USB and 12 SD; HealthStatus 0, 1 and 2 are
                // healthy, warning and unhealthy.
                Action<string, string, string, string, string> disk = (id, model, size, bus, health) =>
                    lap.Add(Storage, "MSFT_PhysicalDisk", "DeviceId", "string", id, "Model", "string", model, "Size", "uint64", size,
                        "MediaType", "uint16", "0", "BusType", "uint16", bus, "HealthStatus", "uint16", health);
                disk("2", "WD PC SN740 SDDPNQD-256G-1006", "256060514304", "17", "1");
                disk("3", "KXG60ZNV256G TOSHIBA", "2000398934016", "17", "0");
                disk("4", "KBG40ZNS256G NVMe KIOXIA 256GB", "256060514304", "17", "0");
                disk("5", "SanDisk Cruzer Blade", "32015679488", "7", "0");
                disk("6", "ST1000LM035-1RK172", "1000204886016", "11", "2");
                // A card in the built-in SD reader is not the laptop's own storage.
                disk("7", "SD Card Reader", "63864569856", "12", "0");
                // Drive 0 (from the sample) gets critical warning flags 0x04, which is enough for
                // a warning status.
                lap.Write("PhysicalDrive0-health.hex", Log(0x04, 100, 12, 0));
                // Drive 2's available spare of 5 is below the threshold of 10, on top of its
                // HealthStatus 1.
                lap.Write("PhysicalDrive2-health.hex", Log(0, 5, 30, 0));
                // Drive 3's percentage used of 112 is past 100, so its status is worn out and its
                // percent is clamped to 0.
                lap.Write("PhysicalDrive3-health.hex", Log(0, 100, 112, 0));
                // Drive 4 has three media errors, which give a warning though its spare and wear
                // look fine.
                lap.Write("PhysicalDrive4-health.hex", Log(0, 100, 20, 3));
                // A wear of 0 is set on the sample's reliability counter. Disk 1 below shows that
                // this drops percent but keeps power_on_hours.
                lap.Set("MSFT_StorageReliabilityCounter", "Wear", "0");
                var disks = L(lap.Scan().Report["storage"]).ToDictionary(d => (int)d["number"]);
                // Disks 0 and 1 come from the sample; the USB stick (5) and the SD card (7) are
                // left out.
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 6 }, disks.Keys.OrderBy(k => k));
                Func<int, string> status = n => (string)D(disks[n]["health"])["status"];
                Assert.Equal("warning", status(0));
                Assert.Equal("warning", status(2));
                Assert.Equal("worn out", status(3));
                Assert.Equal(0, D(disks[3]["health"])["percent"]);
                Assert.Equal("warning", status(4));
                // Without a health log the WMI HealthStatus stands alone.
                Assert.Equal("failing", status(6));
                Assert.Equal(new Dictionary<string, object> { { "status", "failing" } }, D(disks[6]["health"]));
                // A wear of 0 is unknown, not new.
                Assert.False(D(disks[1]["health"]).ContainsKey("percent"));
                Assert.Equal(1520L, D(disks[1]["health"])["power_on_hours"]);
                Assert.Equal("WD", disks[2]["vendor"]);
                // 2000398934016 bytes is labelled 2 TB and 256060514304 is labelled 256 GB, so
                // labels use decimal units.
                Assert.Equal("2 TB", disks[3]["size_label"]);
                Assert.Equal("256 GB", disks[4]["size_label"]);
                // With MediaType 0, the NVMe disk is still an SSD, while the SATA disk stays
                // unknown. Disk 6's vendor is found though its model is only a part number.
                Assert.Equal("SSD", disks[3]["media"]);
                Assert.Equal("unknown", disks[6]["media"]);
                Assert.Equal("Seagate", disks[6]["vendor"]);
            }
        }

        [Fact]
        public void DisplayWithoutPanelOrEdid()
        {
            using (var lap = new Laptop())
            {
                // With the monitor's connection type set to 10, no internal panel is found, and
                // the section shrinks to the four keys asserted.
                lap.Set("WmiMonitorConnectionParams", "VideoOutputTechnology", "10");
                // Setting metric 94 to 0 in win32.txt turns touch and pen off, yet touch_points
                // stays at 10.
                lap.Edit("win32.txt", "metric 94 197", "metric 94 0");
                var d = lap.Report("display");
                Assert.Equal(new Dictionary<string, object> { { "touch", false }, { "pen", false }, { "touch_points", 10 }, { "internal_found", false } }, d);
            }
            using (var lap = new Laptop())
            {
                // No EDID: WMI's preferred source mode and its size in cm are used.
                lap.SetRegistry(Registry.LocalMachine, Edid, "EDID", null);
                // 31 by 17 cm gives a diagonal of sqrt(1250), 35.36 cm or 13.92 in. It is expected
                // as 14.0, where rounding to a tenth would give 13.9.
                Panel(lap, "1920", "1080", "31", "17");
                // With the mode line edited to 1920 1080 144, max_hz comes out as 144.
                lap.Edit("win32.txt", "mode 1920 1200 120", "mode 1920 1080 144");
                var d = lap.Report("display");
                Assert.Equal("1920x1080", d["resolution"]);
                Assert.Equal("16:9", d["aspect"]);
                Assert.Equal(14.0, d["size_in"]);
                Assert.Equal(144, d["max_hz"]);
                Assert.False(d.ContainsKey("hdr"));
                Assert.False(d.ContainsKey("panel_code"));
            }
            using (var lap = new Laptop())
            {
                // A monitor Windows doesn't list: no current rate, the EDID's maximum stays.
                lap.Edit("win32.txt", "#5&21b4b7e3&0&UID8388688#", "#5&21b4b7e3&0&UID8388700#");
                var d = lap.Report("display");
                Assert.False(d.ContainsKey("current_hz"));
                Assert.Equal(120, d["max_hz"]);
            }
        }

        /// <summary>
        /// This is the registry key of the sample panel's EDID. Setting its EDID value to null
        /// makes the display section fall back to WMI modes and sizes.
        /// </summary>
        const string Edid = "SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\BOE0B93\\5&21b4b7e3&0&UID8388688\\Device Parameters";

        // The panel's WMI source modes and its size in cm.
        static void Panel(Laptop lap, string width, string height, string widthCm, string heightCm)
        {
            lap.Set("WmiMonitorListedSupportedSourceModes", "HorizontalActivePixels", width);
            lap.Set("WmiMonitorListedSupportedSourceModes", "VerticalActivePixels", height);
            lap.Set("WmiMonitorBasicDisplayParams", "MaxHorizontalImageSize", widthCm);
            lap.Set("WmiMonitorBasicDisplayParams", "MaxVerticalImageSize", heightCm);
        }

        [Fact]
        public void AspectNamesAndDiagonalSnapping()
        {
            // Each row gives width, height, expected aspect, width and height in cm, and expected
            // diagonal. 2560x1080 is named 21:9, and 1280x1024 is given as 1.25:1. In inches,
            // 28x19 cm is 13.32, 60x25 cm (65 cm) is 25.59, 25x19 cm is 12.36, and 30x18 cm is
            // 13.77, each kept to one decimal.
            var cases = new[] { new[] { "3000", "2000", "3:2", "28", "19", "13.3" }, new[] { "2560", "1080", "21:9", "60", "25", "25.6" },
                                new[] { "1024", "768", "4:3", "25", "19", "12.4" }, new[] { "1280", "1024", "1.25:1", "30", "18", "13.8" } };
            foreach (var c in cases)
                using (var lap = new Laptop())
                {
                    lap.SetRegistry(Registry.LocalMachine, Edid, "EDID", null);
                    Panel(lap, c[0], c[1], c[3], c[4]);
                    var d = lap.Report("display");
                    Assert.Equal(c[2], d["aspect"]);
                    // The invariant culture makes the expected diagonal parse the same under any
                    // system locale.
                    Assert.Equal(double.Parse(c[5], CultureInfo.InvariantCulture), d["size_in"]);
                }
        }

        [Fact]
        public void BatteryFallbacksCapAndCycleRule()
        {
            using (var lap = new Laptop())
            {
                // No powercfg report: WMI is read; a zero cycle count at 90% health is not believed.
                lap.Delete("battery-report.xml");
                // 45000 against a design capacity of 50000 gives health 90 and full_wh 45.0, so
                // capacities are taken in mWh.
                lap.Set("BatteryFullChargedCapacity", "FullChargedCapacity", "45000");
                lap.Set("BatteryStaticData", "DesignedCapacity", "50000");
                lap.Set("BatteryCycleCount", "CycleCount", "0");
                var b = lap.Report("battery");
                Assert.Equal(45.0, b["full_wh"]);
                Assert.Equal(90, b["health_percent"]);
                Assert.Null(b["cycle_count"]);
                // Without the powercfg report, chemistry is absent rather than null.
                Assert.False(b.ContainsKey("chemistry"));
            }
            using (var lap = new Laptop())
            {
                // Above design capacity: health capped at 100, where a zero cycle count is kept.
                lap.Edit("battery-report.xml", "<FullChargeCapacity>81460", "<FullChargeCapacity>91200");
                lap.Edit("battery-report.xml", "<CycleCount>143", "<CycleCount>0");
                var b = lap.Report("battery");
                Assert.Equal(100, b["health_percent"]);
                Assert.Equal(0, b["cycle_count"]);
            }
            using (var lap = new Laptop())
            {
                lap.Delete("battery-report.xml");
                lap.Remove("BatteryFullChargedCapacity");
                // With neither the powercfg report nor a WMI full charge capacity, the whole
                // battery section is null rather than a partial dictionary.
                Assert.Null(lap.Scan().Report["battery"]);
            }
        }

        [Fact]
        public void WifiStandardsBluetoothVersionsAndModems()
        {
            using (var lap = new Laptop())
            {
                // The chip name says Wi-Fi 7 even when netsh says nothing.
                lap.Delete("netsh-wlan-drivers.txt");
                // Here only the adapter's description says Wi-Fi 7.
                lap.Set("MSFT_NetAdapter", "InterfaceDescription", "Intel(R) Wi-Fi 7 BE200 320MHz", "Wi-Fi 6E");
                // An LMP version of 13 on the Bluetooth radio is reported as version 5.4.
                lap.Set("Win32_PnPDevicePropertyUint32", "Data", "13", "{A92F26CA");
                // The cellular module added in the Net class is expected to be reported as 5G.
                lap.AddDevice("Fibocom FM350-GL", "Net", "PCI\\VEN_14C3&DEV_4D75");
                var w = lap.Report("wireless");
                Assert.Equal("Wi-Fi 7", D(w["wifi"])["standard"]);
                Assert.Equal("802.11be", D(w["wifi"])["ieee"]);
                Assert.Equal("5.4", D(w["bluetooth"])["version"]);
                Assert.Equal("5G", D(w["mobile_broadband"])["generation"]);
            }
            using (var lap = new Laptop())
            {
                // netsh's 802.11ac keeps a 6E-looking chip at Wi-Fi 5; a radio without LMP has no version.
                lap.Edit("netsh-wlan-drivers.txt", " 802.11ax", "");
                lap.Remove("Win32_PnPDevicePropertyUint32", "{A92F26CA");
                // Of the two added modems, the generic Remote NDIS entry under SWD\MBB is passed
                // over, and the named LTE module is reported as 4G LTE.
                lap.AddDevice("Remote NDIS based Mobile Broadband", "Net", "SWD\\MBB\\1");
                lap.AddDevice("Quectel EM05-G LTE Module", "Net", "USB\\VID_2C7C&PID_030A");
                var w = lap.Report("wireless");
                Assert.Equal("Wi-Fi 5", D(w["wifi"])["standard"]);
                // Bluetooth still counts as present, with version null, once its LMP property is
                // gone.
                Assert.Equal(new Dictionary<string, object> { { "version", null } }, D(w["bluetooth"]));
                Assert.Equal("Quectel EM05-G LTE Module", D(w["mobile_broadband"])["name"]);
                Assert.Equal("4G LTE", D(w["mobile_broadband"])["generation"]);
            }
            using (var lap = new Laptop())
            {
                // No Wi-Fi hardware and no driver; only BTH-enumerated Bluetooth; no NFC or reader.
                lap.Delete("netsh-wlan-drivers.txt");
                // With these removed, wifi and bluetooth must both be null, not empty
                // dictionaries.
                lap.Remove("MSFT_NetAdapter", "Wi-Fi 6E");
                lap.Remove("Win32_PnPEntity", "Intel(R) Wireless Bluetooth(R)");
                lap.Remove("Win32_PnPEntity", "NFC");
                lap.Remove("Win32_PnPEntity", "Smartcard");
                var w = lap.Report("wireless");
                Assert.Null(w["wifi"]);
                Assert.Null(w["bluetooth"]);
                Assert.Equal(false, w["nfc"]);
                Assert.Equal(false, w["smart_card_reader"]);
            }
        }

        [Fact]
        public void KeyboardLayoutsAndHardware()
        {
            using (var lap = new Laptop())
            {
                // Numeric order of Preload, duplicates dropped, substitutes named.
                lap.SetRegistry(Registry.CurrentUser, "Keyboard Layout\\Preload", "10", "00000407");
                lap.SetRegistry(Registry.CurrentUser, "Keyboard Layout\\Preload", "3", "00000409");
                // Keyboard type 7 in win32.txt is expected to give hardware Japanese.
                lap.Edit("win32.txt", "keyboard 0 4", "keyboard 0 7");
                var k = lap.Report("keyboard");
                Assert.Equal(new object[] { "US", "United States-International", "German" }, (List<object>)k["layouts"]);
                Assert.Equal("Japanese", k["hardware"]);
            }
        }

        [Fact]
        public void CamerasIrFaceAndFingerprint()
        {
            using (var lap = new Laptop())
            {
                // IR told by the camera's name alone.
                lap.Remove("Win32_PnPEntity", "Face");
                var c = lap.Report("camera");
                Assert.Equal(true, c["ir_camera"]);
                Assert.Equal(false, c["face_sign_in"]);
                Assert.Equal("Integrated Camera", c["webcam_name"]);
            }
            using (var lap = new Laptop())
            {
                // Only a virtual camera is left; a face sensor implies IR; no fingerprint reader.
                lap.Remove("Win32_PnPEntity", "Integrated");
                lap.Remove("Win32_PnPEntity", "Synaptics");
                // A scanner in the Image class is not taken for a webcam, so webcam is false and
                // webcam_name is absent.
                lap.AddDevice("Canon LiDE 400 Scanner", "Image", "USB\\VID_04A9&PID_1912");
                var c = lap.Report("camera");
                Assert.Equal(false, c["webcam"]);
                Assert.False(c.ContainsKey("webcam_name"));
                Assert.Equal(true, c["ir_camera"]);
                Assert.Equal(true, c["face_sign_in"]);
                // With the second removed device gone, no fingerprint reader is left.
                Assert.Equal(false, c["fingerprint"]);
            }
        }

        /// <summary>
        /// The enrollment key whose ProviderID decides whether device management counts as a
        /// managing source.
        /// </summary>
        const string Enrollment = "SOFTWARE\\Microsoft\\Enrollments\\{6B9E5F4C-2A37-4C1E-9D0B-8F3A21C7E540}";

        [Fact]
        public void WindowsCaptionActivationAndEachManagedBySource()
        {
            using (var lap = new Laptop())
            {
                // The leading vendor word and the trailing Evaluation are dropped from the caption
                // to give the edition.
                lap.Set("Win32_OperatingSystem", "Caption", "Microsoft Windows 11 Enterprise Evaluation");
                // LicenseStatus 5 is reported as not activated (false), not as unknown.
                lap.Set("SoftwareLicensingProduct", "LicenseStatus", "5");
                // Both join flags set to YES in the dsregcmd output add the enterprise join and
                // company domain entries; the Autopilot tenant ID adds the Autopilot entry.
                lap.Edit("dsregcmd-status.txt", "EnterpriseJoined : NO", "EnterpriseJoined : YES");
                lap.Edit("dsregcmd-status.txt", "DomainJoined : NO", "DomainJoined : YES");
                lap.SetRegistry(Registry.LocalMachine, "SOFTWARE\\Microsoft\\Provisioning\\Diagnostics\\Autopilot", "CloudAssignedTenantId", "3f1c8a2e-0d4b-4e6f-9a7c-5b2d1e0f8c34");
                var r = lap.Scan().Report;
                Assert.Equal("Windows 11 Enterprise", D(r["windows"])["edition"]);
                Assert.Equal(false, D(r["windows"])["activated"]);
                // managed_by must hold every source in exactly this order.
                Assert.Equal(new object[] { "Microsoft Entra ID (work or school)", "Enterprise join", "Company domain", "Windows Autopilot", "Device management (MDM)" },
                    (List<object>)D(r["security"])["managed_by"]);
            }
            using (var lap = new Laptop())
            {
                // No dsregcmd answer: WMI's PartOfDomain; no keyed Windows product: activation unknown.
                lap.Delete("dsregcmd-status.txt");
                lap.Set("Win32_ComputerSystem", "PartOfDomain", "true");
                lap.Set("SoftwareLicensingProduct", "PartialProductKey", "");
                // An enrollment with ProviderID WMI_Bridge_Server is not counted as device
                // management. Without dsregcmd, the join entries go, leaving only Company domain
                // from PartOfDomain.
                lap.SetRegistry(Registry.LocalMachine, Enrollment, "ProviderID", "WMI_Bridge_Server");
                var r = lap.Scan().Report;
                Assert.Null(D(r["windows"])["activated"]);
                Assert.Equal(new object[] { "Company domain" }, (List<object>)D(r["security"])["managed_by"]);
            }
            using (var lap = new Laptop())
            {
                lap.Delete("dsregcmd-status.txt");
                // With no dsregcmd output and the enrollment's ProviderID removed, nothing marks
                // the device as managed, so managed is false and managed_by is an empty list, not
                // null.
                lap.SetRegistry(Registry.LocalMachine, Enrollment, "ProviderID", null);
                var s = lap.Report("security");
                Assert.Equal(false, s["managed"]);
                Assert.Empty((List<object>)s["managed_by"]);
            }
        }
    }
}
