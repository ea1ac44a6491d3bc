using System;
using Xunit;

namespace FennoNo.Tests
{
    public class EdidTests
    {
        // An 18-byte detailed timing descriptor: clock in 10 kHz units, 12-bit sizes split
        // across a shared nibble byte, image size in mm.
        static byte[] Dtd(int clock10k, int ha, int hb, int va, int vb, int wmm, int hmm)
        {
            var d = new byte[18];
            d[0] = (byte)clock10k; d[1] = (byte)(clock10k >> 8);
            d[2] = (byte)ha; d[3] = (byte)hb; d[4] = (byte)(((ha >> 8) << 4) | (hb >> 8));
            d[5] = (byte)va; d[6] = (byte)vb; d[7] = (byte)(((va >> 8) << 4) | (vb >> 8));
            d[12] = (byte)wmm; d[13] = (byte)hmm; d[14] = (byte)(((wmm >> 8) << 4) | (hmm >> 8));
            return d;
        }

        // A base block from vendor letters and product code, descriptors placed from byte 54.
        static byte[] Edid(string vendor, int product, int extensions, params byte[][] dtds)
        {
            var e = new byte[128 * (1 + extensions)];
            e[1] = e[2] = e[3] = e[4] = e[5] = e[6] = 0xFF;
            int v = ((vendor[0] - 'A' + 1) << 10) | ((vendor[1] - 'A' + 1) << 5) | (vendor[2] - 'A' + 1);
            e[8] = (byte)(v >> 8); e[9] = (byte)v;
            e[10] = (byte)product; e[11] = (byte)(product >> 8);
            for (int i = 0; i < dtds.Length; i++) Array.Copy(dtds[i], 0, e, 54 + i * 18, 18);
            e[126] = (byte)extensions;
            return e;
        }

        [Fact]
        public void BaseBlockGivesNativeModeRefreshSizeAndPanelCode()
        {
            // 2560x1600 with 160/46 blanking at 537.25 MHz is 120 Hz; a 60 Hz timing at the same
            // size and a faster one at another size don't change it.
            var e = Parse(Edid("BOE", 0x0B93, 0,
                Dtd(53725, 2560, 160, 1600, 46, 344, 215),
                Dtd(26862, 2560, 160, 1600, 46, 0, 0),
                Dtd(28500, 1280, 160, 800, 23, 0, 0)));
            Assert.Equal(2560, e.Width);
            Assert.Equal(1600, e.Height);
            Assert.Equal(120, e.MaxRefresh);
            Assert.Equal(344, e.WidthMm);
            Assert.Equal(215, e.HeightMm);
            Assert.Equal("BOE", e.PanelVendor);
            Assert.Equal("BOE0B93", e.PanelCode);
            Assert.Null(e.Hdr);
            // A code not in the vendor list is kept as it is.
            Assert.Equal("XYZ", Parse(Edid("XYZ", 1, 0, Dtd(14850, 1920, 280, 1080, 45, 0, 0))).PanelVendor);
        }

        [Fact]
        public void CtaBlockGivesHdrAndPeakLuminance()
        {
            var e = Edid("SDC", 0x4193, 1, Dtd(14850, 1920, 280, 1080, 45, 344, 194));
            // HDR static metadata: extended tag 7, length 5, code 6, PQ bit, max luminance 96.
            e[128] = 0x02; e[130] = 10;
            new byte[] { 0xE5, 0x06, 0x04, 0x01, 96, 0x00 }.CopyTo(e, 132);
            // A 144 Hz timing at the native size in the CTA DTD area raises the refresh rate.
            Dtd(35640, 1920, 280, 1080, 45, 0, 0).CopyTo(e, 138);
            var hdr = Parse(e);
            Assert.True(hdr.Hdr);
            Assert.Equal(400, hdr.MaxNits);
            Assert.Equal(144, hdr.MaxRefresh);

            // Without a transfer function bit the CTA block declares no HDR.
            e[134] = 0x01;
            Assert.False(Parse(e).Hdr);
        }

        [Fact]
        public void DisplayIdBlockGivesTimingsAndLuminance()
        {
            var e = Edid("LGD", 0x06F9, 1, Dtd(14850, 1920, 280, 1080, 45, 309, 174));
            int o = 128;
            e[o] = 0x70; e[o + 2] = 56;
            // Type 0x22 timing, 1 kHz clock stored minus one: 1920x1080 at 594 MHz is 240 Hz.
            int p = o + 5;
            e[p] = 0x22; e[p + 2] = 20;
            int clock = 594000 - 1;
            e[p + 3] = (byte)clock; e[p + 4] = (byte)(clock >> 8); e[p + 5] = (byte)(clock >> 16);
            e[p + 7] = 0x7F; e[p + 8] = 0x07; e[p + 9] = 0x17; e[p + 10] = 0x01;
            e[p + 15] = 0x37; e[p + 16] = 0x04; e[p + 17] = 0x2C;
            // 0x21 display parameters: max luminance 600 and frame-average 500 as half floats.
            p += 23;
            e[p] = 0x21; e[p + 2] = 29;
            e[p + 3 + 21] = 0xB0; e[p + 3 + 22] = 0x60;
            e[p + 3 + 23] = 0xD0; e[p + 3 + 24] = 0x5F;
            var d = Parse(e);
            Assert.Equal(240, d.MaxRefresh);
            Assert.Equal(600, d.MaxNits);
            Assert.True(d.Hdr);
        }

        [Fact]
        public void BytesThatAreNotEdidGiveNull()
        {
            Assert.Null(FennoNo.Edid.Parse(null));
            Assert.Null(FennoNo.Edid.Parse(new byte[127]));
            var e = Edid("BOE", 1, 0, Dtd(14850, 1920, 280, 1080, 45, 0, 0));
            e[1] = 0x00;
            Assert.Null(FennoNo.Edid.Parse(e));
        }

        static Edid Parse(byte[] e)
        {
            var d = FennoNo.Edid.Parse(e);
            Assert.NotNull(d);
            return d;
        }
    }
}
