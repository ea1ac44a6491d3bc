/*
 * Finds attached video capture devices and reports each one's largest offered video frame size.
 * List runs Enumerate on its own STA thread and waits a bounded time, so a stalled driver cannot
 * block the caller indefinitely. Enumerate walks the device monikers and reads each friendly name
 * through FriendlyName. It drops devices whose name matches an exclusion pattern, binds the rest
 * to a filter, and asks MaxVideoSize for the largest width and height across its non-still output
 * pins. COM references and media-type allocations are released or freed as each step finishes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.RegularExpressions;
using System.Threading;

namespace FennoNo
{
    /// <summary>
    ///  Lists the system's video capture devices (webcams) by their actual negotiated
    ///  capture resolution, via DirectShow's ICreateDevEnum: for each candidate the
    ///  filter's output pin media types are enumerated and the largest
    ///  width x height wins. No preview and no media framework are used.
    /// </summary>
    internal static class Camera
    {
        /// <summary>
        /// One device result: Name is the friendly name, and Width and Height are the largest-area
        /// frame size found. Both are above zero for every entry List returns.
        /// </summary>
        public sealed class Info
        {
            public string Name;
            public int Width;
            public int Height;
        }

        // ---- minimal DirectShow interface surface ----------------------------

        [ComImport]
        [Guid("29840822-5B84-11D0-BD3B-00A0C911CE86")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ICreateDevEnum
        {
            [PreserveSig]
            int CreateClassEnumerator([In] ref Guid category,
                out IEnumMoniker enumMoniker, int flags);
        }

        [ComImport]
        [Guid("56a86892-0ad4-11ce-b03a-0020af0ba770")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumPins
        {
            [PreserveSig]
            int Next(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IPin[] pins,
                out int fetched);
        }

        [ComImport]
        [Guid("56a86891-0ad4-11ce-b03a-0020af0ba770")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPin
        {
            /// <summary>
            /// Methods are declared in native vtable order, so unused ones must stay and none may
            /// be reordered, or calls would land on the wrong slot. PreserveSig hands back the
            /// HRESULT as an int instead of throwing.
            /// </summary>
            [PreserveSig]
            int Connect(IntPtr receivePin, IntPtr mediaType);
            [PreserveSig]
            int ReceiveConnection(IntPtr connector, IntPtr mediaType);
            [PreserveSig]
            int Disconnect();
            [PreserveSig]
            int ConnectedTo(out IntPtr pin);
            [PreserveSig]
            int ConnectionMediaType(IntPtr mediaType);
            [PreserveSig]
            int QueryPinInfo(out PIN_INFO info);
            [PreserveSig]
            int QueryDirection(out int direction);
            [PreserveSig]
            int QueryId(out IntPtr id);
            [PreserveSig]
            int QueryAccept(IntPtr mediaType);
            [PreserveSig]
            int EnumMediaTypes(out IEnumMediaTypes types);
        }

        [ComImport]
        [Guid("89c31040-846b-11ce-97d3-00aa0055595a")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IEnumMediaTypes
        {
            [PreserveSig]
            int Next(int count, [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0)] IntPtr[] types,
                out int fetched);
        }

        [ComImport]
        [Guid("56a86895-0ad4-11ce-b03a-0020af0ba770")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IBaseFilter
        {
            [PreserveSig]
            int GetClassID(out Guid clsid);
            [PreserveSig]
            int Stop();
            [PreserveSig]
            int Pause();
            [PreserveSig]
            int Run(long start);
            [PreserveSig]
            int GetState(int timeout, out int state);
            [PreserveSig]
            int SetSyncSource(IntPtr clock);
            [PreserveSig]
            int GetSyncSource(out IntPtr clock);
            [PreserveSig]
            int EnumPins(out IEnumPins pins);
        }

        [ComImport]
        [Guid("55272A00-42CB-11CE-8135-00AA004BB851")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPropertyBag
        {
            [PreserveSig]
            int Read([MarshalAs(UnmanagedType.LPWStr)] string name, out object value, IntPtr errorLog);
            [PreserveSig]
            int Write([MarshalAs(UnmanagedType.LPWStr)] string name, ref object value);
        }

        /// <summary>
        /// Mirrors the native PIN_INFO. The 128-character inline name must match its fixed size for
        /// the marshaler to read dir and name correctly.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PIN_INFO
        {
            public IntPtr filter;
            public int dir;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string name;
        }

        /// <summary>
        /// Sequential layout mirroring the native media type, so Marshal.PtrToStructure can read
        /// fields straight from the pointer the enumerator hands out. Field order and sizes must
        /// not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct AM_MEDIA_TYPE
        {
            public Guid majortype;
            public Guid subtype;
            public int bFixedSizeSamples;
            public int bTemporalCompression;
            public int lSampleSize;
            public Guid formattype;
            public IntPtr pUnk;
            public int cbFormat;
            public IntPtr pbFormat;
        }

        /// <summary>
        /// Compared against formattype to decide which header layout pbFormat points to.
        /// </summary>
        private static readonly Guid FormatVideoInfo = new Guid("05589f80-c356-11ce-bf01-00aa0055595a");
        private static readonly Guid FormatVideoInfo2 = new Guid("f72a76A0-eb0a-11d0-ace4-0000c0cc16ba");

        // ---- entry point: STA worker thread (DirectShow is apartment-threaded)

        public static List<Info> List()
        {
            // Shared between caller and worker, and always accessed under a lock on the list
            // itself, because the worker may still be adding after the Join timeout.
            List<Info> result = new List<Info>();
            Thread t = new Thread(delegate ()
            {
                // Any failure, such as the device enumerator not being creatable, ends enumeration
                // quietly, and List returns whatever was collected before it.
                try { Enumerate(result); }
                catch (Exception) { }
            });
            // DirectShow objects are apartment-threaded, so the work runs on a dedicated STA
            // thread whatever the caller's apartment. It is a background thread, so an abandoned,
            // hung worker does not keep the process alive.
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            // Waits at most 8000 ms. On timeout the result is a snapshot of devices found so far
            // while the worker keeps running.
            t.Join(8000);
            lock (result) return new List<Info>(result);
        }

        private static void Enumerate(List<Info> result)
        {
            object devEnumObj = Activator.CreateInstance(Type.GetTypeFromCLSID(
                new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86")));
            Guid catVideo = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
            IEnumMoniker em;
            ICreateDevEnum devEnum = (ICreateDevEnum)devEnumObj;
            // A non-zero HRESULT (S_FALSE for an empty category) or a null enumerator means no
            // devices, giving an empty result.
            if (devEnum.CreateClassEnumerator(ref catVideo, out em, 0) != 0 || em == null)
                return;
            IMoniker[] one = new IMoniker[1];
            // Fetches one moniker at a time. Next returns 0 while a moniker was produced, and
            // anything else ends the loop.
            while (em.Next(1, one, IntPtr.Zero) == 0)
            {
                IMoniker m = one[0];
                try
                {
                    string name = FriendlyName(m);
                    // Devices without a readable friendly name are skipped, as are names matching
                    // the case-insensitive pattern (IR only as a whole word). The finally below
                    // still releases the moniker after the continue.
                    if (name == null || Regex.IsMatch(name,
                        @"Virtual|OBS|Snap Camera|Broadcast|Camo|DroidCam|Iriun|XSplit|ManyCam|\bIR\b|Infrared",
                        RegexOptions.IgnoreCase))
                        continue;
                    Guid iid = typeof(IBaseFilter).GUID;
                    object o;
                    // Binds the moniker to its filter. A failure throws COMException, which the
                    // catch below turns into skipping just this device.
                    m.BindToObject(null, null, ref iid, out o);
                    IBaseFilter f = o as IBaseFilter;
                    if (f == null) continue;
                    int w, h;
                    MaxVideoSize(f, out w, out h);
                    Marshal.ReleaseComObject(f);
                    // A filter with no usable video format reports 0x0 and is left out.
                    if (w > 0 && h > 0)
                    {
                        lock (result) result.Add(new Info { Name = name, Width = w, Height = h });
                    }
                }
                catch (Exception) { /* skip a bad device, keep going */ }
                finally { Marshal.ReleaseComObject(m); }
            }
            Marshal.ReleaseComObject(em);
            Marshal.ReleaseComObject(devEnum);
        }

        private static string FriendlyName(IMoniker m)
        {
            Guid guid = typeof(IPropertyBag).GUID;
            object o;
            // Opens the moniker's property bag. A missing bag yields null, which makes Enumerate
            // skip the device.
            m.BindToStorage(null, null, ref guid, out o);
            IPropertyBag bag = o as IPropertyBag;
            if (bag == null) return null;
            try
            {
                object v;
                // A non-zero HRESULT or a non-string value also yields null.
                return bag.Read("FriendlyName", out v, IntPtr.Zero) == 0 ? v as string : null;
            }
            finally { Marshal.ReleaseComObject(bag); }
        }

        private static void MaxVideoSize(IBaseFilter filter, out int bestW, out int bestH)
        {
            bestW = 0;
            bestH = 0;
            IEnumPins pinsEnum;
            // On this early return the out values stay 0x0, which Enumerate treats as no usable
            // size.
            if (filter.EnumPins(out pinsEnum) != 0 || pinsEnum == null) return;
            IPin[] onePin = new IPin[1];
            int fetched;
            while (pinsEnum.Next(1, onePin, out fetched) == 0 && fetched == 1)
            {
                try
                {
                    int dir;
                    onePin[0].QueryDirection(out dir);
                    // 1 is PINDIR_OUTPUT. The continue still reaches the finally that releases the
                    // pin.
                    if (dir != 1) continue; // output pins only
                    // Still pins are only ever offered at a max resolution (e.g.
                    // 5312x2988) and would drown out the actual video size.
                    PIN_INFO pi;
                    if (onePin[0].QueryPinInfo(out pi) == 0)
                    {
                        // QueryPinInfo adds a reference to the owning filter, released at once
                        // because only the pin name is used.
                        if (pi.filter != IntPtr.Zero) Marshal.Release(pi.filter);
                        if (pi.name != null && pi.name.IndexOf("Still", StringComparison.OrdinalIgnoreCase) >= 0)
                            continue;
                    }
                    IEnumMediaTypes mtEnum;
                    if (onePin[0].EnumMediaTypes(out mtEnum) != 0 || mtEnum == null) continue;
                    IntPtr[] one = new IntPtr[1];
                    int got;
                    // Each returned AM_MEDIA_TYPE and its format block belong to the caller and
                    // are freed inside this loop before the next fetch.
                    while (mtEnum.Next(1, one, out got) == 0 && got == 1)
                    {
                        AM_MEDIA_TYPE mt = (AM_MEDIA_TYPE)Marshal.PtrToStructure(one[0], typeof(AM_MEDIA_TYPE));
                        if (mt.pbFormat != IntPtr.Zero)
                        {
                            // Byte offset of the embedded BITMAPINFOHEADER. It is 48 into a
                            // VIDEOINFOHEADER (two 16-byte RECTs, two 4-byte rates, an 8-byte
                            // frame time) and 72 into a VIDEOINFOHEADER2. Other format types get
                            // -1 and are ignored.
                            int need = mt.formattype == FormatVideoInfo ? 48
                                : mt.formattype == FormatVideoInfo2 ? 72 : -1;
                            // The block must reach the end of biHeight. For VIDEOINFOHEADER, width
                            // is read at offset 52 and height at 56, so cbFormat must be at least
                            // 60.
                            if (need >= 0 && mt.cbFormat >= need + 12)
                            {
                                // BITMAPINFOHEADER: biWidth, biHeight follow rcSource/rcTarget/dwBitRate/dwBitErrorRate
                                int w = Marshal.ReadInt32(mt.pbFormat, need + 4);
                                // A negative biHeight marks a top-down bitmap, so only its
                                // magnitude counts.
                                int h = Math.Abs(Marshal.ReadInt32(mt.pbFormat, need + 8));
                                // Areas are compared as long to avoid int overflow. For example,
                                // 1920x1080 (2073600) replaces 1280x720 (921600), and a tie keeps
                                // the format seen first.
                                if ((long)w * h > (long)bestW * bestH) { bestW = w; bestH = h; }
                            }
                            Marshal.FreeCoTaskMem(mt.pbFormat);
                        }
                        // Releases the optional interface reference, then frees the structure
                        // itself, completing this media type's cleanup.
                        if (mt.pUnk != IntPtr.Zero) Marshal.Release(mt.pUnk);
                        Marshal.FreeCoTaskMem(one[0]);
                    }
                    Marshal.ReleaseComObject(mtEnum);
                }
                finally { Marshal.ReleaseComObject(onePin[0]); }
            }
            Marshal.ReleaseComObject(pinsEnum);
        }
    }
}
