/*
 * Exercises the scanner against a disposable sample laptop whose input files can be rewritten
 * before a scan. Each test builds its own Laptop in a using block, so an edit made in one test
 * never reaches another. Results come back as a report of nested dictionaries and lists, which the
 * D and L helpers unbox for indexing. Tests read either the full Scan result, including SerialHash
 * and Local, or a single section through Laptop.Report.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace FennoNo.Tests
{
    /// <summary>One test per job: Scanner.Run and each of its nine steps on the sample laptop.</summary>
    public class ScanTests
    {
        /// <summary>
        /// Casts a report value to a dictionary; a section of any other shape throws
        /// InvalidCastException and fails the test.
        /// </summary>
        static Dictionary<string, object> D(object o) { return (Dictionary<string, object>)o; }

        /// <summary>
        /// Casts a report value to a list of objects, the shape used for notes, gpus, storage,
        /// modules and layouts.
        /// </summary>
        static List<object> L(object o) { return (List<object>)o; }

        [Fact]
        public void RunReportsEveryStepAndKeepsAFailingStepAsANote()
        {
            // Disposing the laptop at the end of the block keeps its sample files private to this
            // test.
            using (var lap = new Laptop())
            {
                // Pointing the storage WMI namespace elsewhere makes only the storage step fail,
                // so the test can check that the other sections survive.
                lap.Edit("wmi.xml", "root\\Microsoft\\Windows\\Storage", "root\\Elsewhere");
                var seen = new List<int>();
                // The callback records each progress value; seen must come out as exactly 0
                // through 9 in order, with no gaps or repeats.
                var r = lap.Scan(seen.Add).Report;
                Assert.Equal(Enumerable.Range(0, 10), seen);
                // The failed step leaves exactly one note, and that note starts with the step's
                // label.
                Assert.StartsWith("Storage and drive health: ", (string)Assert.Single(L(r["notes"])));
                // A failed step leaves no key at all, rather than a null or empty section.
                Assert.False(r.ContainsKey("storage"));
                // Indexing throws KeyNotFoundException for a missing key, so this loop also proves
                // that every other section is present.
                foreach (var section in new[] { "device", "cpu", "gpus", "memory", "display", "battery", "wireless", "keyboard", "camera", "windows", "security" })
                    Assert.NotNull(r[section]);
            }
        }

        [Fact]
        public void DeviceGivesBrandModelAndSerialHash()
        {
            using (var lap = new Laptop())
            {
                // Scan's result carries SerialHash and Local as well as Report, so the serial is
                // checked apart from the report sections.
                var s = lap.Scan();
                var d = D(s.Report["device"]);
                Assert.Equal("Lenovo", d["manufacturer"]);
                Assert.Equal("ThinkPad P1 Gen 7", d["model"]);
                // model_raw keeps the machine type code, while model and family hold the readable
                // name.
                Assert.Equal("21KV001XUS", d["model_raw"]);
                Assert.Equal("ThinkPad P1 Gen 7", d["family"]);
                Assert.Equal("laptop", d["chassis"]);
                // SHA-256 of "torsavex-serial-v1:LENOVO:PF4XK2ZT".
                Assert.Equal("ae4ba774fc45191f1d4fad31c5622d2e2196616a485be129a57f97ce0d3a2fe0", s.SerialHash);
                // Only the last four characters of the serial appear here, in Local rather than in
                // Report.
                Assert.Equal("K2ZT", s.Local["serial_last4"]);
            }
        }

        [Fact]
        public void ProcessorGraphicsAndNpu()
        {
            using (var lap = new Laptop())
            {
                var r = lap.Scan().Report;
                var cpu = D(r["cpu"]);
                Assert.Equal("Intel Core Ultra 7 165H", cpu["name"]);
                // Values are compared as boxed objects, so each expected literal must match the
                // stored numeric type as well as the number.
                Assert.Equal(16, cpu["cores"]);
                Assert.Equal(22, cpu["threads"]);
                Assert.Equal(1400, cpu["base_mhz"]);
                // The discrete GPU comes first with its registry VRAM; the remote adapter is left out.
                var gpus = L(r["gpus"]).Select(D).ToList();
                // A count of two confirms that the remote adapter was dropped.
                Assert.Equal(2, gpus.Count);
                Assert.Equal("NVIDIA RTX 2000 Ada Generation Laptop GPU", gpus[0]["name"]);
                Assert.Equal(false, gpus[0]["integrated"]);
                Assert.Equal(8, gpus[0]["vram_gb"]);
                Assert.Equal("Intel Arc Graphics", gpus[1]["name"]);
                Assert.Equal(true, gpus[1]["integrated"]);
                // An integrated GPU has no vram_gb key at all, rather than a zero value.
                Assert.False(gpus[1].ContainsKey("vram_gb"));
                Assert.Equal("Intel AI Boost", D(r["npu"])["name"]);
            }
        }

        [Fact]
        public void MemoryGivesSizeTypeSpeedAndSlots()
        {
            using (var lap = new Laptop())
            {
                // Report returns one section already usable as a dictionary, so no D cast is
                // needed.
                var m = lap.Report("memory");
                Assert.Equal(32, m["total_gb"]);
                Assert.Equal("DDR5", m["type"]);
                Assert.Equal(5600, m["speed_mts"]);
                Assert.Equal(false, m["ecc"]);
                Assert.Equal(true, m["upgradeable"]);
                Assert.Equal(2, m["slots_total"]);
                Assert.Equal(2, m["slots_used"]);
                Assert.Equal("slots", m["layout"]);
                // Both installed modules must report the SO-DIMM form, which agrees with
                // slots_used being 2 of 2.
                Assert.Equal(new[] { "SO-DIMM", "SO-DIMM" }, L(m["modules"]).Select(x => D(x)["form"]));
            }
        }

        [Fact]
        public void StorageReadsTheNvmeHealthLogAndPcieLink()
        {
            using (var lap = new Laptop())
            {
                var disks = L(lap.Scan().Report["storage"]).Select(D).ToList();
                // The order of the disks is fixed: the NVMe drive comes first and the SATA drive
                // second.
                var nvme = disks[0];
                Assert.Equal("Samsung", nvme["vendor"]);
                Assert.Equal("MZVL21T0HCLR", nvme["model"]);
                Assert.Equal("1 TB", nvme["size_label"]);
                Assert.Equal("NVMe", nvme["bus"]);
                Assert.Equal(4, nvme["pcie_gen"]);
                Assert.Equal(4, nvme["pcie_lanes"]);
                var h = D(nvme["health"]);
                Assert.Equal(98, h["percent"]);
                Assert.Equal(37, h["temperature_c"]);
                // Terabytes written and read are doubles, compared at two and one decimal places.
                Assert.Equal(9.22, h["written_tb"]);
                Assert.Equal(12.8, h["read_tb"]);
                // The L suffix expects power-on hours and unsafe shutdowns as long counters,
                // unlike the int percent and temperature.
                Assert.Equal(2100L, h["power_on_hours"]);
                Assert.Equal(45L, h["unsafe_shutdowns"]);
                Assert.Equal("healthy", h["status"]);
                var sata = disks[1];
                Assert.Equal("Crucial", sata["vendor"]);
                Assert.Equal("SATA", sata["bus"]);
                Assert.Equal(97, D(sata["health"])["percent"]);
                // The SATA health values also come out as a percent plus a long power-on hours
                // count.
                Assert.Equal(1520L, D(sata["health"])["power_on_hours"]);
            }
        }

        [Fact]
        public void DisplayComesFromTheEdidWithTouchPenAndRefreshRates()
        {
            using (var lap = new Laptop())
            {
                // Changing the current rate to 60 and the native mode to 165 gives values that
                // differ from the sample's 120, so the asserts at 139 and 140 can only pass if the
                // rates come from these Windows lines.
                lap.Edit("win32.txt", "current 2560 1600 120", "current 2560 1600 60");
                lap.Edit("win32.txt", "mode 2560 1600 120", "mode 2560 1600 165");
                var d = lap.Report("display");
                Assert.Equal(true, d["touch"]);
                Assert.Equal(true, d["pen"]);
                Assert.Equal(10, d["touch_points"]);
                Assert.Equal(true, d["internal_found"]);
                Assert.Equal("BOE0B93", d["panel_code"]);
                Assert.Equal(true, d["hdr"]);
                Assert.Equal(400, d["max_nits"]);
                Assert.Equal("2560x1600", d["resolution"]);
                Assert.Equal("16:10", d["aspect"]);
                // Size is compared as the double 16.0, not as an int.
                Assert.Equal(16.0, d["size_in"]);
                // The current rate and the highest mode at the native size come from Windows.
                Assert.Equal(60, d["current_hz"]);
                Assert.Equal(165, d["max_hz"]);
            }
        }

        [Fact]
        public void BatteryComesFromThePowercfgReport()
        {
            using (var lap = new Laptop())
            {
                // WMI says otherwise, so the values can only come from the report.
                lap.Edit("wmi.xml", ">81460<", ">70000<");
                // Each expected value below differs from the edited WMI figure, so only the
                // powercfg report can supply it.
                var b = lap.Report("battery");
                Assert.Equal(1, b["count"]);
                Assert.Equal(81.5, b["full_wh"]);
                Assert.Equal(90.0, b["design_wh"]);
                // A health of 91 matches 81.5 / 90.0 = 0.905, which rounds up to 91.
                Assert.Equal(91, b["health_percent"]);
                Assert.Equal(143, b["cycle_count"]);
                Assert.Equal("LiP", b["chemistry"]);
            }
        }

        [Fact]
        public void WirelessGivesWifiBluetoothNfcAndSmartCard()
        {
            using (var lap = new Laptop())
            {
                var w = lap.Report("wireless");
                var wifi = D(w["wifi"]);
                Assert.Equal("Intel Wi-Fi 6E AX211 160MHz", wifi["adapter"]);
                Assert.Equal("Wi-Fi 6E", wifi["standard"]);
                Assert.Equal("802.11ax", wifi["ieee"]);
                Assert.Equal("5.3", D(w["bluetooth"])["version"]);
                Assert.Equal(true, w["nfc"]);
                Assert.Equal(true, w["smart_card_reader"]);
                // mobile_broadband is present but null; compare this with missing keys, which fail
                // an indexer lookup.
                Assert.Null(w["mobile_broadband"]);
            }
        }

        [Fact]
        public void KeyboardCamerasAndSignIn()
        {
            using (var lap = new Laptop())
            {
                var r = lap.Scan().Report;
                var k = D(r["keyboard"]);
                Assert.Equal("US", k["layout"]);
                Assert.Equal(new object[] { "US", "United States-International" }, L(k["layouts"]));
                // When there is no hardware keyboard detail, the key is left out rather than set
                // to null.
                Assert.False(k.ContainsKey("hardware"));
                var c = D(r["camera"]);
                Assert.Equal(true, c["webcam"]);
                Assert.Equal("Integrated Camera", c["webcam_name"]);
                Assert.Equal(true, c["ir_camera"]);
                Assert.Equal(true, c["face_sign_in"]);
                Assert.Equal(true, c["fingerprint"]);
            }
        }

        [Fact]
        public void WindowsEditionActivationAndManagement()
        {
            using (var lap = new Laptop())
            {
                var r = lap.Scan().Report;
                var w = D(r["windows"]);
                Assert.Equal("Windows 11 Pro", w["edition"]);
                Assert.Equal("22631", w["build"]);
                Assert.Equal("64-bit", w["architecture"]);
                Assert.Equal("23H2", w["version"]);
                Assert.Equal(true, w["activated"]);
                var s = D(r["security"]);
                Assert.Equal(true, s["managed"]);
                // managed_by lists its sources in a fixed order, Entra ID first and MDM second.
                Assert.Equal(new object[] { "Microsoft Entra ID (work or school)", "Device management (MDM)" }, L(s["managed_by"]));
                // The sample gives no BitLocker state, so the section falls back to the string
                // "unknown".
                Assert.Equal("unknown", s["bitlocker"]);
            }
        }
    }
}
