using System;
using System.Collections.Generic;

namespace FennoNo
{
    /// <summary>
    /// Parses an EDID v1.x block for the panel's native mode and mfr data,
    /// plus the CTA-861 and DisplayID extension blocks for extra timings,
    /// peak luminance and whether HDR is declared.
    /// </summary>
    internal sealed class Edid
    {
        // PNP manufacturer-ID codes for the common panel houses.
        private static readonly Dictionary<string, string> Vendors = new Dictionary<string, string>
        {
            { "LGD", "LG Display" }, { "BOE", "BOE" }, { "AUO", "AU Optronics" },
            { "SDC", "Samsung Display" }, { "SEC", "Samsung" }, { "SHP", "Sharp" },
            { "CMN", "Innolux" }, { "IVO", "InfoVision" }, { "CSO", "CSOT" },
            { "TMA", "Tianma" }, { "NCP", "Nanjing CEC Panda" }, { "LEN", "Lenovo" },
            { "APP", "Apple" }, { "MS_", "Microsoft" }, { "DLL", "Dell" }, { "HPN", "HP" },
            { "CHM", "Innolux" }, { "STA", "Shenzhen" }, { "KDB", "Kyocera" }
        };

        public int Width;
        public int Height;
        public int MaxRefresh;
        public int WidthMm;
        public int HeightMm;
        // EDID-declared peak luminance (cd/m2); 0 = not declared.
        public int MaxNits;
        // null = no extension block told us; false = CTA block without HDR transfer functions.
        public bool? Hdr;
        public string PanelVendor;
        public string PanelCode;

        public static Edid Parse(byte[] e)
        {
            if (e == null || e.Length < 128) return null;
            // Base block: fixed 00 FF FF FF FF FF FF 00 header (bytes 0-7).
            if (e[0] != 0x00 || e[1] != 0xFF || e[7] != 0x00) return null;
            Edid d = new Edid();
            // Bytes 8 and 9 are big-endian and pack three 5-bit letters, where 1 means 'A'. For
            // example, 1, 1, 1 gives "AAA".
            int v = (e[8] << 8) | e[9];
            string code = new string(new[]
            {
                (char)('A' + ((v >> 10) & 31) - 1),
                (char)('A' + ((v >> 5) & 31) - 1),
                (char)('A' + (v & 31) - 1)
            });
            d.PanelVendor = Vendors.ContainsKey(code) ? Vendors[code] : code;
            // The product code is the little-endian 16-bit value from bytes 10 and 11, written as
            // 4 hex digits after the vendor code.
            d.PanelCode = code + ((e[11] << 8) | e[10]).ToString("X4");
            // The base block holds four 18-byte descriptors at bytes 54 to 125. Only the first is
            // treated as the preferred timing.
            for (int i = 0; i < 4; i++) d.ReadDtd(e, 54 + i * 18, i == 0);
            // Byte 126 is the declared extension count, capped to the blocks actually present in
            // the data.
            int n = Math.Min(e[126], e.Length / 128 - 1);
            for (int blk = 1; blk <= n; blk++)
            {
                int o = blk * 128;
                if (o + 128 > e.Length) break;
                if (e[o] == 0x02) d.ReadCta(e, o);
                else if (e[o] == 0x70) d.ReadDisplayId(e, o);
            }
            return d;
        }

        private void ReadDtd(byte[] e, int o, bool preferred)
        {
            // The clock is stored in 10 kHz units, so it is multiplied by 10000 to get Hz. Zero
            // marks a non-timing descriptor.
            int clock10kHz = e[o] | (e[o + 1] << 8);
            if (clock10kHz == 0) return; // monitor-descriptor block
            // Active and blanking sizes are 12-bit values. The low 8 bits sit in their own byte,
            // and the high 4 bits are a nibble in a shared byte.
            int ha = e[o + 2] | ((e[o + 4] >> 4) << 8);
            int hb = e[o + 3] | ((e[o + 4] & 0x0F) << 8);
            int va = e[o + 5] | ((e[o + 7] >> 4) << 8);
            int vb = e[o + 6] | ((e[o + 7] & 0x0F) << 8);
            int wmm = e[o + 12] | ((e[o + 14] >> 4) << 8);
            int hmm = e[o + 13] | ((e[o + 14] & 0x0F) << 8);
            AddTiming(clock10kHz * 10000.0, ha, hb, va, vb, preferred);
            if (preferred && wmm > 0 && hmm > 0) { WidthMm = wmm; HeightMm = hmm; }
        }

        // Native resolution = the preferred-flagged timing; refresh = max over timings at it.
        private void AddTiming(double pixelClockHz, int ha, int hb, int va, int vb, bool preferred)
        {
            if (ha <= 0 || va <= 0) return;
            // A preferred timing always sets the native size. Otherwise the first valid timing
            // does, and later timings count only if they match it.
            if (preferred || Width == 0) { Width = ha; Height = va; }
            if (ha != Width || va != Height) return;
            double total = (double)(ha + hb) * (va + vb);
            if (total <= 0) return;
            // For example, 148,500,000 Hz divided by (2200 * 1125) gives 60 Hz.
            int hz = (int)Math.Round(pixelClockHz / total);
            // Results of 1000 Hz or more are ignored.
            if (hz > MaxRefresh && hz < 1000) MaxRefresh = hz;
        }

        // CTA-861 extension (tag 02): HDR static metadata data block, then DTDs in the free space.
        private void ReadCta(byte[] e, int o)
        {
            // Byte 2 is the offset of the first DTD. Data blocks lie between byte 4 and that
            // offset, and none are read when it is 4 or less.
            int dtdStart = e[o + 2];
            if (!Hdr.HasValue) Hdr = false;
            int p = o + 4;
            while (dtdStart > 4 && p < o + dtdStart)
            {
                // Each data block header holds the tag in the top 3 bits and the payload length in
                // the low 5 bits. The next header is len + 1 bytes on.
                int tag = e[p] >> 5, len = e[p] & 0x1F;
                // Extended tag 6 = HDR static metadata; a set TF bit (bit 2 =
                // SMPTE ST 2084/PQ, bit 3 = HLG) means HDR is declared.
                if (tag == 7 && len >= 3 && e[p + 1] == 0x06)
                {
                    byte eotf = e[p + 2];
                    if ((eotf & 0x0C) != 0) Hdr = true;
                    if (len >= 4 && e[p + 4] > 0)
                    {
                        // This converts the luminance code to nits as 50 * 2^(code/32). For
                        // example, a code of 96 gives 50 * 8 = 400 nits.
                        int nits = (int)Math.Round(50.0 * Math.Pow(2, e[p + 4] / 32.0));
                        if (nits > MaxNits) MaxNits = nits;
                    }
                }
                p += len + 1;
            }
            if (dtdStart >= 4)
                for (int q = o + dtdStart; q + 18 <= o + 127; q += 18) ReadDtd(e, q, false);
        }

        // DisplayID extension (tag 0x70 at the block start, payload from +5):
        // type 3/0x22 timings and the 0x21 block's luminance values (max + max frame-average).
        private void ReadDisplayId(byte[] e, int o)
        {
            int payload = e[o + 2];
            int p = o + 5;
            // Parsing stays inside both the declared payload length and the block itself.
            int end = Math.Min(o + 5 + payload, o + 127);
            while (p + 3 <= end)
            {
                int tag = e[p];
                int len = e[p + 2];
                // An all-zero section header ends the DisplayID data.
                if (tag == 0x00 && len == 0) break;
                int d = p + 3;
                if (d + len > e.Length) break;
                if (tag == 0x21 && len >= 29)
                {
                    double max = Half(e[d + 21], e[d + 22]), avg = Half(e[d + 23], e[d + 24]);
                    int nits = (int)Math.Round(Math.Max(max, avg));
                    if (nits > MaxNits && nits < 10000) MaxNits = nits;
                    // A peak of 400 nits or more marks HDR only if no CTA block has already set
                    // the flag.
                    if (nits >= 400 && !Hdr.HasValue) Hdr = true;
                }
                else if (tag == 0x22 || tag == 0x03)
                {
                    if (len >= 20)
                    {
                        for (int q = d; q + 20 <= d + len; q += 20)
                        {
                            // The pixel clock is 24-bit and stored minus one. The unit is 1 kHz
                            // for tag 0x22 and 10 kHz for tag 3. Each size field is likewise
                            // stored minus one.
                            double pix = ((e[q] | (e[q + 1] << 8) | (e[q + 2] << 16)) + 1)
                                * (tag == 0x22 ? 1000.0 : 10000.0);
                            int ha = (e[q + 4] | (e[q + 5] << 8)) + 1;
                            int hb = (e[q + 6] | (e[q + 7] << 8)) + 1;
                            int va = (e[q + 12] | (e[q + 13] << 8)) + 1;
                            int vb = (e[q + 14] | (e[q + 15] << 8)) + 1;
                            // The preferred flag counts only while no native size is known, so the
                            // base block's preferred timing keeps priority.
                            bool pref = (e[q + 3] & 0x80) != 0 && Width == 0;
                            AddTiming(pix, ha, hb, va, vb, pref);
                        }
                    }
                }
                p = d + len;
            }
        }

        // IEEE-754 half-precision → double (DisplayID luminance encoding).
        private static double Half(byte lo, byte hi)
        {
            int v = lo | (hi << 8), exp = (v >> 10) & 0x1F, man = v & 0x3FF;
            // An exponent of zero means a subnormal value.
            if (exp == 0) return man / 1024.0 * Math.Pow(2, -14);
            // An exponent of 31 (infinity or NaN) is treated as no value.
            if (exp == 31) return 0;
            return (1.0 + man / 1024.0) * Math.Pow(2, exp - 15) * ((v & 0x8000) != 0 ? -1 : 1);
        }
    }
}
