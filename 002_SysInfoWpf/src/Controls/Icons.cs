/*
 * Turns short icon names into frozen, cached WPF `ImageSource` icons on a fixed 24×24 canvas.
 * `Get` lower-cases the name and maps it through `Alias`. A name starting with "g:" goes to
 * `GlyphIcon`, which renders one font character. Any other name is looked up in `Defs`, and each
 * of its layers becomes one `GeometryDrawing` in a `DrawingGroup`. Both paths store finished
 * images in the shared `Cache`, so each key is built once. Unknown names fall back to the "info"
 * icon, and so do glyph specs that fail to parse.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace SysInfoWpf.Controls
{
    public static class Icons
    {
        /// <summary>
        /// Colour constants come in pairs: a six-digit `#RRGGBB` value for strokes and solid fills,
        /// and an eight-digit `#AARRGGBB` "F" variant whose leading alpha byte makes it a
        /// translucent fill behind the same hue.
        /// </summary>
        private const string Sky = "#0284C7";
        private const string SkyF = "#2838BDF8";
        private const string Em = "#059669";
        private const string EmF = "#2810B981";
        private const string Am = "#D97706";
        private const string AmF = "#28F59E0B";
        private const string Rd = "#DC2626";
        private const string RdF = "#28EF4444";
        private const string Pu = "#9333EA";
        private const string PuF = "#28A855F7";
        private const string Cy = "#0891B2";
        private const string CyF = "#2822D3EE";
        private const string Te = "#0D9488";
        private const string TeF = "#282DD4BF";
        private const string Or = "#EA580C";
        private const string OrF = "#28FB923C";
        private const string Ye = "#EAB308";
        private const string Sl = "#64748B";
        private const string SlF = "#2464748B";
        private const string Wh = "#FFFFFF";
        /// <summary>
        /// Pin, body and die paths are shared by the "cpu", "fpu" and "igpu" entries, which differ
        /// only in the colours they pass with them.
        /// </summary>
        private const string CpuPins = "M3,9 H6 M3,12 H6 M3,15 H6 M18,9 H21 M18,12 H21 M18,15 H21 M9,3 V6 M12,3 V6 M15,3 V6 M9,18 V21 M12,18 V21 M15,18 V21";
        private const string CpuBody = "M6,6 H18 V18 H6 Z";
        private const string CpuDie = "M9.5,9.5 H14.5 V14.5 H9.5 Z";
        private const string FanBlades = "M12,11 C9.4,9.4 9.6,5.4 12,3.8 C14.6,5.4 14.6,9.4 12,11 Z M12.87,12.5 C15.55,11.05 18.92,13.22 19.1,16.1 C16.42,17.55 12.95,15.55 12.87,12.5 Z M11.13,12.5 C11.05,15.55 7.48,17.38 4.9,16.1 C4.98,13.05 8.45,11.05 11.13,12.5 Z";

        /// <summary>
        /// The comma-separated list lets WPF fall back to the second family when the first is not
        /// installed. `GlyphIcon` uses it for every "g:" icon.
        /// </summary>
        public const string GlyphFont = "Segoe Fluent Icons, Segoe MDL2 Assets";

        /// <summary>
        /// One drawing layer of an icon. `Data` is path mini-language in 24×24 coordinates. A null
        /// `Fill` draws no interior and a null `Stroke` draws no outline. `Thick` is the pen width
        /// and only matters when `Stroke` is set.
        /// </summary>
        private sealed class Layer
        {
            public string Data;
            public string Fill;
            public string Stroke;
            public double Thick;
        }

        /// <summary>
        /// Builds a filled layer with an optional outline. With no stroke given, the default
        /// thickness is carried but never used.
        /// </summary>
        private static Layer F(string d, string fill, string stroke = null, double t = 1.5)
            => new Layer { Data = d, Fill = fill, Stroke = stroke, Thick = t };

        /// <summary>
        /// Builds an outline-only layer with no fill, used for lines, ticks and open curves.
        /// </summary>
        private static Layer S(string d, string stroke, double t = 1.5)
            => new Layer { Data = d, Stroke = stroke, Thick = t };

        /// <summary>
        /// Produces path data for a full circle as two half-circle arcs, because a single arc whose
        /// start and end points coincide draws nothing. Ci(12, 12, 4.2) gives "M7.8,12 A4.2,4.2 0 1
        /// 1 16.2,12 A4.2,4.2 0 1 1 7.8,12 Z".
        /// </summary>
        private static string Ci(double cx, double cy, double r)
        {
            // Invariant culture keeps the decimal separator a dot, which `Geometry.Parse`
            // requires; a comma separator would be read as a coordinate break. "0.###" also trims
            // floating-point noise such as 7.799999… down to 7.8.
            string f(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
            return "M" + f(cx - r) + "," + f(cy) + " A" + f(r) + "," + f(r) + " 0 1 1 " + f(cx + r) + "," + f(cy)
                 + " A" + f(r) + "," + f(r) + " 0 1 1 " + f(cx - r) + "," + f(cy) + " Z";
        }

        /// <summary>
        /// Icon definitions keyed by lower-case name. Layers are drawn in array order, so later
        /// entries paint over earlier ones. "info" must stay here because `Get` and `GlyphIcon`
        /// fall back to it. The "disk" entry builds an eight-digit colour by putting an alpha
        /// prefix before `Sky`'s digits with the '#' stripped.
        /// </summary>
        private static readonly Dictionary<string, Layer[]> Defs = new Dictionary<string, Layer[]>
        {
            [ "pc" ] = new[] { F("M5,5 H19 V15 H5 Z", SkyF, Sky), F("M2.5,15.5 H21.5 L20.5,19 H3.5 Z", SlF, Sl, 1.4), S("M10.5,17.2 H13.5", Sky, 1.4) },
            [ "os" ] = new[] { F("M3,3 H11 V11 H3 Z", "#F25022"), F("M13,3 H21 V11 H13 Z", "#7FBA00"), F("M3,13 H11 V21 H3 Z", "#00A4EF"), F("M13,13 H21 V21 H13 Z", "#FFB900") },
            [ "sun" ] = new[] { F(Ci(12, 12, 4.2), AmF, Am, 1.7), S("M12,2.8 V5 M12,19 V21.2 M2.8,12 H5 M19,12 H21.2 M5.5,5.5 L7,7 M17,17 L18.5,18.5 M5.5,18.5 L7,17 M17,7 L18.5,5.5", Am, 1.7) },
            [ "moon" ] = new[] { F("M20,14.2 A8.4,8.4 0 1 1 9.8,4 A6.6,6.6 0 0 0 20,14.2 Z", PuF, Pu, 1.7) },

            [ "info" ] = new[] { F(Ci(12, 12, 9), SkyF, Sky, 1.7), S("M12,11 V16.5", Sky, 2.1), F(Ci(12, 7.8, 1.25), Sky, null, 1.5) },

            [ "cpu" ]    = new[] { S(CpuPins, Sl), F(CpuBody, SkyF, Sky), F(CpuDie, Sky, null, 1.5) },
            [ "fpu" ]    = new[] { S(CpuPins, Sl), F(CpuBody, PuF, Pu), F(CpuDie, Pu, null, 1.5) },
            [ "cache" ]  = new[] { F("M12,3 L21,7.5 L12,12 L3,7.5 Z", TeF, Te), S("M3,12 L12,16.5 L21,12", Te, 1.5), S("M3,16.5 L12,21 L21,16.5", Te, 1.5) },
            [ "board" ]  = new[] { F("M3,3 H21 V21 H3 Z", EmF, Em), F("M6.5,6.5 H12.5 V12.5 H6.5 Z", Em, null, 1.5), S("M15.5,6 V12 M18.5,6 V12", Sl), S("M6,17 H18", Sl) },
            [ "ram" ]    = new[] { F("M2,6.5 H22 V16 H2 Z", EmF, Em), F("M5,9 H8.5 V13 H5 Z M10.25,9 H13.75 V13 H10.25 Z M15.5,9 H19 V13 H15.5 Z", Em), F("M4,16 H10.6 V19 H4 Z M13.4,16 H20 V19 H13.4 Z", Am) },
            [ "disp" ]   = new[] { F("M2.5,4 H21.5 V16 H2.5 Z", SkyF, Sky), S("M12,16 V20 M8,20 H16", Sl, 1.6), S("M6,8 H11", Sky, 1.4) },
            [ "gpu" ]    = new[] { F("M2,6.5 H22 V16.5 H2 Z", SlF, Sl), F(Ci(8.5, 11.5, 3.6), CyF, Cy), F(Ci(8.5, 11.5, 1.1), Cy), F("M14.5,9 H19.5 V14 H14.5 Z", Cy), F("M4,16.5 H12 V19 H4 Z", Am) },
            [ "igpu" ]   = new[] { S(CpuPins, Sl), F(CpuBody, SkyF, Sky), F(Ci(12, 12, 3.2), Sky), F(Ci(12, 12, 1.1), Wh) },
            [ "dgpu" ]   = new[] { F("M2,6.5 H22 V16.5 H2 Z", OrF, Or), F(Ci(8.5, 11.5, 3.6), OrF, Or), F(Ci(8.5, 11.5, 1.1), Or), F("M14.5,9 H19.5 V14 H14.5 Z", Or), F("M4,16.5 H12 V19 H4 Z", Em) },
            [ "audio" ]  = new[] { F("M4,9.5 H8 L13,5.5 V18.5 L8,14.5 H4 Z", SlF, Sl), S("M16,9 Q18,12 16,15", Te, 1.7), S("M18.5,6.5 Q23,12 18.5,17.5", Te, 1.7) },

            [ "disk" ]   = new[] { F("M3,5 H21 V19 H3 Z", SkyF, Sky), F(Ci(9.5, 12, 4.2), "#18" + Sky.Substring(1), Sky, 1.4), F(Ci(9.5, 12, 1.2), Sky), S("M9.5,12 L13.2,8.5", Am, 1.6), F("M16.2,14.8 H19 V16.6 H16.2 Z", Em) },
            [ "ssd" ]    = new[] { F("M2,8 H19.5 V16 H2 Z", SkyF, Sky), F("M4.5,10.2 H8.5 V13.8 H4.5 Z M10,10.2 H14 V13.8 H10 Z", Sky), F("M19.5,9 H22 V15 H19.5 Z", Am), F(Ci(16.8, 12, 1.1), Sky) },
            [ "nvme" ]   = new[] { F("M2,8 H19.5 V16 H2 Z", EmF, Em), F("M4.5,10.2 H8.5 V13.8 H4.5 Z M10,10.2 H14 V13.8 H10 Z", Em), F("M19.5,9 H22 V15 H19.5 Z", Am), F(Ci(16.8, 12, 1.1), Em) },
            [ "hdd" ]    = new[] { F("M4,3 H20 V21 H4 Z", SlF, Sl), F(Ci(12, 11, 5), "#18000000", Sl, 1.4), F(Ci(12, 11, 1.2), Sl), S("M12,11 L15.8,16.5", Am, 1.6), F("M6.5,18 H9 V19.5 H6.5 Z", Em) },
            [ "net" ]    = new[] { F(Ci(12, 12, 9), SkyF, Sky, 1.6), S("M12,3 C8,7 8,17 12,21 M12,3 C16,7 16,17 12,21 M3,12 H21 M4.5,7.5 H19.5 M4.5,16.5 H19.5", Sky, 1.3) },
            [ "usb" ]    = new[] { S("M12,5 V17.5 M12,11.5 L7,14 V15.5 M12,9 L17,11.5 V12.5", Sky, 1.6), F("M12,2.5 L14.3,5.5 H9.7 Z", Sky), F(Ci(12, 19.5, 2), SkyF, Sky, 1.4), F("M5.5,15.5 H8.5 V18.5 H5.5 Z", Sky), F(Ci(17, 11.5, 1.5), Sky) },
            [ "printer" ]= new[] { F("M7,3.5 H17 V8.5 H7 Z", SlF, Sl, 1.4), F("M3.5,8.5 H20.5 V16.5 H3.5 Z", SkyF, Sky), F("M7,13.5 H17 V20.5 H7 Z", Wh, Sl, 1.4), S("M9,16.3 H15 M9,18.3 H13", Sl, 1.3), F(Ci(17.6, 11.2, .95), Em) },
            [ "apps" ]   = new[] { F("M4,8 H20 L19,21 H5 Z", SkyF, Sky), S("M8.5,8 V6.5 A3.5,3.5 0 0 1 15.5,6.5 V8", Sky, 1.6),
                                   F("M8.6,11.6 H11.4 V14.4 H8.6 Z", "#F25022"), F("M12.6,11.6 H15.4 V14.4 H12.6 Z", "#7FBA00"),
                                   F("M8.6,15.6 H11.4 V18.4 H8.6 Z", "#00A4EF"), F("M12.6,15.6 H15.4 V18.4 H12.6 Z", "#FFB900") },
            [ "key" ]    = new[] { F("M2,6.5 H22 V17.5 H2 Z", SlF, Sl), S("M5.5,10 H6.5 M9,10 H10 M12.5,10 H13.5 M16,10 H17 M19,10 H19.5 M5.5,13 H6.5 M9,13 H10 M12.5,13 H13.5 M16,13 H17", Sl, 1.6), S("M7.5,15.5 H16.5", Sky, 1.6) },
            [ "bat" ]    = new[] { F("M2.5,7 H19 V17 H2.5 Z", EmF, Em), F("M19,9.8 H21.5 V14.2 H19 Z", Em), F("M4.8,9.2 H14.5 V14.8 H4.8 Z", Em) },

            [ "sec" ]    = new[] { F("M12,2.5 L20,5.5 V11.5 C20,16.5 16.5,20 12,21.5 C7.5,20 4,16.5 4,11.5 V5.5 Z", AmF, Am, 1.7), S("M8.5,12 L11,14.5 L15.5,9.5", Am, 2.1) },
            [ "dmi" ]    = new[] { F("M6,2.5 H15 L19,6.5 V21.5 H6 Z", SlF, Sl), S("M15,2.5 V6.5 H19", Sl, 1.3), S("M9,11 H16 M9,14.5 H16 M9,18 H13", Sky) },
            [ "sw" ]     = new[] { F("M12,2.5 L20.5,7 V17 L12,21.5 L3.5,17 V7 Z", OrF, Or), S("M3.5,7 L12,11.5 L20.5,7 M12,11.5 V21.5", Or, 1.4) },
            [ "diag" ]   = new[] { F(Ci(12, 12, 9), RdF, Rd, 1.6), S("M6.5,12 H9.5 L11,7.8 L13,16.2 L14.5,12 H17.5", Rd, 1.8) },
            [ "driver" ] = new[] { S("M3,9 H5.5 M3,14 H5.5 M9,3 V5.5 M14,3 V5.5 M9,18.5 V21", Sl), F("M5.5,5.5 H16.5 V16.5 H5.5 Z", SkyF, Sky), F("M8.5,8.5 H13.5 V13.5 H8.5 Z", Sky), F("M17,11.5 L21.5,13.2 V17 C21.5,19.8 19.6,21.6 17,22.5 C14.4,21.6 12.5,19.8 12.5,17 V13.2 Z", OrF, Or), S("M15.2,17 L18.8,17", Or, 1.8) },
            [ "startup" ]= new[] { F("M12,2.5 C15.5,5 17.5,9 17.5,13.5 L14.5,16.5 H9.5 L6.5,13.5 C6.5,9 8.5,5 12,2.5 Z", PuF, Pu, 1.6), F(Ci(12, 10, 2), Pu), F("M6.5,11.5 L3.5,14.5 L6.5,15.5 Z M17.5,11.5 L20.5,14.5 L17.5,15.5 Z", SkyF, Sky, 1.3), F("M10,16.5 H14 L12,21.5 Z", Or) },
            [ "trash" ]  = new[] { F("M6,7 H18 L17,20.5 H7 Z", RdF, Rd, 1.6), S("M4,7 H20 M9.5,7 V4.5 H14.5 V7 M10,10.5 V17 M14,10.5 V17", Rd, 1.6) },
            [ "duplicate"]=new[] { F("M5,4 H15 V16 H5 Z", SlF, Sl, 1.4), F("M9,8 H19 V20 H9 Z", SkyF, Sky, 1.6), S("M12,12 H16 M12,15.5 H16", Sky, 1.5) },
            [ "repair" ] = new[] { F("M14.7,6.3 A4.5,4.5 0 0 0 8.5,12.5 L3.5,17.5 L6.5,20.5 L11.5,15.5 A4.5,4.5 0 0 0 17.7,9.3 L15,12 L12,9 Z", TeF, Te, 1.6) },
            [ "idea" ]   = new[] { F("M12,3 A6,6 0 0 1 16.2,13.3 C15.4,14.1 15,15 15,16 H9 C9,15 8.6,14.1 7.8,13.3 A6,6 0 0 1 12,3 Z", AmF, Am, 1.6), S("M9.5,18.5 H14.5 M10.5,21 H13.5", Am, 1.7) },
            [ "gear" ]   = new[] { S("M12,2.5 V5 M12,19 V21.5 M2.5,12 H5 M19,12 H21.5 M5.3,5.3 L7.1,7.1 M16.9,16.9 L18.7,18.7 M18.7,5.3 L16.9,7.1 M7.1,16.9 L5.3,18.7", Sl, 1.8), F(Ci(12, 12, 6.5), SkyF, Sky, 1.6), F(Ci(12, 12, 2.4), Sky) },
            [ "undo" ]   = new[] { S("M5,9 H14.5 A4.5,4.5 0 1 1 14.5,18 H8", Em, 1.9), F("M3.5,9 L8,5.5 V12.5 Z", Em) },
            [ "folder" ] = new[] { F("M3,6 H9.5 L11.5,8.5 H21 V19 H3 Z", AmF, Am, 1.6) },
            [ "wifi" ]   = new[] { S("M2.5,9 C7.8,4.2 16.2,4.2 21.5,9 M5.8,12.5 C9.3,9.2 14.7,9.2 18.2,12.5 M9.2,16 C10.8,14.5 13.2,14.5 14.8,16", Sky, 1.8), F(Ci(12, 19, 1.6), Sky) },
            [ "refresh" ]= new[] { S("M20,12 A8,8 0 1 1 17.7,6.3", Sky, 2), F("M21.5,3 V9.5 H15 Z", Sky) },
            [ "copy" ]   = new[] { S("M16,8 V4 H4 V16 H8", Sl, 1.6), F("M8,8 H20 V20 H8 Z", SkyF, Sky) },
            [ "flame" ]  = new[] { F("M12,2.5 C13,6 18,8 18,14 C18,18 15.3,21.5 12,21.5 C8.7,21.5 6,18 6,14 C6,11.5 7.3,10 8.5,8.7 C8.5,10.7 9.5,11.5 10.3,11.5 C10.3,8 10.5,5 12,2.5 Z", OrF, Or), F("M12,21.5 C10,21.5 8.7,19.8 8.7,17.8 C8.7,16 10.5,15 12,12.5 C13.5,15 15.3,16 15.3,17.8 C15.3,19.8 14,21.5 12,21.5 Z", Ye) },
            [ "globe" ]  = new[] { F(Ci(12, 12, 9), "#26EA580C", Or, 1.7), S("M12,3 C8,7 8,17 12,21 M12,3 C16,7 16,17 12,21 M3,12 H21 M4.5,7.5 H19.5 M4.5,16.5 H19.5", Or, 1.2) },
            [ "puzzle" ] = new[] { F("M4,8.5 H8 A2.2,2.2 0 1 1 12.4,8.5 H16.5 V12.5 A2.2,2.2 0 1 1 16.5,16.9 V20.5 H4 Z", PuF, Pu, 1.6) },
            [ "search" ] = new[] { F(Ci(10.5, 10.5, 6.5), SkyF, Sky, 2), S("M15.5,15.5 L21,21", Sky, 2.2) },
            [ "play" ]   = new[] { F("M7,4.5 L19,12 L7,19.5 Z", Em, Em, 1.2) },
            [ "stop" ]   = new[] { F("M6,6 H18 V18 H6 Z", Rd, Rd, 1.2) },
            [ "clear" ]  = new[] { S("M6.5,6.5 L17.5,17.5 M17.5,6.5 L6.5,17.5", Sl, 2) },
            [ "save" ]   = new[] { F("M4,4 H16.5 L20,7.5 V20 H4 Z", SkyF, Sky, 1.5), F("M7.5,4 H14 V9 H7.5 Z", Sky), S("M7.5,20 V14 H16.5 V20", Sky, 1.3) },

            [ "temp" ]   = new[] { F("M9.5,13.17 V5 A2.5,2.5 0 0 1 14.5,5 V13.17 A5,5 0 1 0 9.5,13.17 Z", RdF, Rd, 1.5), F(Ci(12, 17.5, 2.6), Rd), S("M12,8.5 V17", Rd, 2.2) },
            [ "fan" ]    = new[] { F(Ci(12, 12, 9.5), SlF, Sl, 1.4), F(FanBlades, CyF, Cy, 1.3), F(Ci(12, 12, 1.7), Cy) },
            [ "volt" ]   = new[] { F("M13.5,2.5 L5,13.5 H11 L10,21.5 L19,10 H13 Z", "#33FACC15", Am, 1.6) },

            [ "power" ]  = new[] { S("M8.5,3 V7 M15.5,3 V7", Sky, 1.8), F("M5.5,7 H18.5 V12 A6.5,6.5 0 0 1 5.5,12 Z", SkyF, Sky), S("M12,18.5 V21.5", Sky, 1.8) },
            [ "calendar"]= new[] { F("M3.5,5.5 H20.5 V20.5 H3.5 Z", RdF, Rd, 1.6), F("M3.5,5.5 H20.5 V9.5 H3.5 Z", Rd), S("M8,3.5 V7 M16,3.5 V7", Sl, 1.8), F("M7,12.5 H11 V16.5 H7 Z", Rd), S("M13.5,13 H17 M13.5,16 H17", Rd, 1.4) },
            [ "clock" ]  = new[] { F(Ci(12, 12, 9), SkyF, Sky, 1.6), S("M12,7 V12 L15.5,14", Sky, 1.9) },
            [ "stats" ]  = new[] { F("M4,12 H8 V20 H4 Z", SkyF, Sky), F("M10,7 H14 V20 H10 Z", EmF, Em), F("M16,3.5 H20 V20 H16 Z", AmF, Am), S("M3,21.5 H21", Sl, 1.3) },
            [ "log" ]    = new[] { F("M3.5,4 H20.5 V20 H3.5 Z", SlF, Sl), S("M7,9.5 L10,12.5 L7,15.5 M12,15.5 H17", Sky, 1.7) },
            [ "dash" ]   = new[] { F("M3,3 H10.5 V10.5 H3 Z", SkyF, Sky), F("M13.5,3 H21 V10.5 H13.5 Z", EmF, Em), F("M3,13.5 H10.5 V21 H3 Z", AmF, Am), F("M13.5,13.5 H21 V21 H13.5 Z", PuF, Pu) },
            [ "warn" ]   = new[] { F("M12,3 L22,20.5 H2 Z", AmF, Am), S("M12,9.5 V14.5", Am, 2), F(Ci(12, 17.5, 1.05), Am) },
            [ "ok" ]     = new[] { F(Ci(12, 12, 9), EmF, Em), S("M7.5,12.2 L10.6,15.3 L16.5,8.9", Em, 2) },
            [ "err" ]    = new[] { F(Ci(12, 12, 9), RdF, Rd), S("M8.5,8.5 L15.5,15.5 M15.5,8.5 L8.5,15.5", Rd, 2) },
            [ "na" ]     = new[] { F(Ci(12, 12, 9), SlF, Sl), S("M8,12 H16", Sl, 2) },
            [ "bench" ]  = new[] { S("M4,17 A8,8 0 0 1 20,17", Sl, 2), S("M12,17 L16,9.5", Rd, 2), F(Ci(12, 17, 1.6), Rd) },
            [ "tools" ]  = new[] { S("M4,7 H20 M4,17 H20", Sl, 1.6), F(Ci(9, 7, 2.4), SkyF, Sky), F(Ci(15, 17, 2.4), EmF, Em) },
            [ "ai" ]     = new[] { F("M10,3 C10.7,7.8 12.6,9.7 17.4,10.4 C12.6,11.1 10.7,13 10,17.8 C9.3,13 7.4,11.1 2.6,10.4 C7.4,9.7 9.3,7.8 10,3 Z", PuF, Pu), F("M17.5,14 C17.8,16 18.5,16.7 20.5,17 C18.5,17.3 17.8,18 17.5,20 C17.2,18 16.5,17.3 14.5,17 C16.5,16.7 17.2,16 17.5,14 Z", SkyF, Sky, 1.3) },
            [ "logo" ]   = new[] { F("M4,2 H20 A2,2 0 0 1 22,4 V20 A2,2 0 0 1 20,22 H4 A2,2 0 0 1 2,20 V4 A2,2 0 0 1 4,2 Z", "#071430", Sky),
                                   F("M4,2 H20 A2,2 0 0 1 22,4 V8.8 H2 V4 A2,2 0 0 1 4,2 Z", Sky, Sky, 1.2),
                                   S("M2.5,8.8 H21.5", "#7DD3FC", 1.1),
                                   S("M6.2,4.3 A1.5,1.5 0 1 1 6.19,4.3 M7.0,6.5 L8.1,7.5 M10.6,7.3 L11.8,4.2 L13.0,7.3 M11.0,6.4 H12.6", Wh, 1.3),
                                   F("M17.8,2.2 L21.4,3.4 L21.1,6.8 C21.1,8.8 19.5,10.2 17.8,11.0 C16.1,10.2 14.5,8.8 14.5,6.8 L14.2,3.4 Z", Em, "#A7F3D0", 1),
                                   S("M16.1,6.5 L17.3,7.7 L19.7,5.1", Wh, 1.5),
                                   S("M6.2,15.5 A2.2,2.0 0 1 1 10.5,14.5 V17.7 C10.5,19.3 9.1,20.1 7.2,20.1 M14.2,14.0 A2.0,1.6 0 1 1 18.3,14.0 A2.0,1.6 0 1 1 14.2,14.0 M13.9,17.8 A2.2,1.9 0 1 1 18.6,17.8 A2.2,1.9 0 1 1 13.9,17.8", Wh, 2) },
        };

        /// <summary>
        /// Alternative names resolve to a `Defs` key or to a glyph spec "g:&lt;hex code
        /// point&gt;:&lt;colour&gt;". Keys must be lower case, since lookup happens after
        /// lower-casing. Lookup is a single step, so an alias that points to another alias is not
        /// followed further.
        /// </summary>
        private static readonly Dictionary<string, string> Alias = new Dictionary<string, string>
        {
            [ "cpuicon" ] = "cpu", [ "chip" ] = "cpu", [ "ramicon" ] = "ram", [ "memory" ] = "ram", [ "gpuicon" ] = "gpu",
            [ "thermometer" ] = "temp", [ "sensor" ] = "temp", [ "storage" ] = "disk", [ "display" ] = "disp",
            [ "alert" ] = "warn", [ "alerttriangle" ] = "warn", [ "bloatware" ] = "trash", [ "delete" ] = "trash",
            [ "rocket" ] = "startup", [ "settings" ] = "gear", [ "feedback" ] = "idea", [ "restore" ] = "undo", [ "pwr" ] = "power",
            [ "browserext" ] = "puzzle", [ "extension" ] = "puzzle", [ "ext" ] = "puzzle",
            [ "app" ] = "apps",
            [ "store" ] = "g:e719:#0078d4", [ "runtime" ] = "g:e7b8:#7c3aed", [ "office" ] = "g:e8a5:#d83b01"
        };

        /// <summary>
        /// Holds finished images for both kinds of icon. Vector icons are stored under their
        /// resolved `Defs` key. Glyph icons are stored under the full spec string, so the same
        /// character in two colours gets two entries.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Frozen brushes are immutable and can be shared by any number of drawings without change
        /// notification.
        /// </summary>
        private static Brush Frozen(Color c)
        {
            var b = new SolidColorBrush(c);
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Every path through this method returns an image; the vector path cannot return null. A
        /// malformed colour or path string in `Defs` throws here rather than falling back.
        /// </summary>
        public static ImageSource Get(string key)
        {
            // Null or empty names get the "info" icon rather than an exception.
            if (string.IsNullOrEmpty(key)) key = "info";
            // Normalising case first lets "CPU", "Cpu" and "cpu" share one `Defs` entry and one
            // cache slot.
            key = key.ToLowerInvariant();
            if (Alias.TryGetValue(key, out string alias)) key = alias;
            // Both aliased glyph specs and names passed directly as "g:…" take this route.
            // `GlyphIcon` keeps its own cache entries and handles its own failures.
            if (key.StartsWith("g:", StringComparison.Ordinal)) return GlyphIcon(key);
            // Substituting "info" before the cache check means every unknown name reuses the
            // single cached "info" image.
            if (!Defs.ContainsKey(key)) key = "info";
            // The first request for a key builds the image; later requests return the same frozen
            // instance.
            if (Cache.TryGetValue(key, out ImageSource cached)) return cached;

            var group = new DrawingGroup();
            // An invisible 24×24 rectangle fixes the drawing's bounds to the full canvas. A
            // `DrawingImage` otherwise sizes itself to the painted shapes, so a small icon such as
            // "clear" would be scaled up and shifted off its grid position.
            group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, Geometry.Parse("M0,0 H24 V24 H0 Z")));
            foreach (var layer in Defs[key])
            {
                // A layer's colour strings are parsed on each build; with the cache, that happens
                // once per key.
                Brush fill = layer.Fill == null ? null : Frozen((Color)ColorConverter.ConvertFromString(layer.Fill));
                Pen pen = null;
                if (layer.Stroke != null)
                {
                    // Round caps and joins keep short strokes such as the "key" dots and the
                    // "warn" bar from ending in square corners.
                    pen = new Pen(Frozen((Color)ColorConverter.ConvertFromString(layer.Stroke)), layer.Thick)
                    {
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round,
                        LineJoin = PenLineJoin.Round
                    };
                    pen.Freeze();
                }
                // Path strings are parsed into geometry here, so a bad `Data` value only surfaces
                // when that icon is first requested.
                var geo = Geometry.Parse(layer.Data);
                geo.Freeze();
                group.Children.Add(new GeometryDrawing(fill, pen, geo));
            }
            // Freezing the group and image makes the cached instance immutable, so every element
            // that shows it shares one object.
            group.Freeze();
            var image = new DrawingImage(group);
            image.Freeze();
            Cache[key] = image;
            return image;
        }

        /// <summary>
        /// Spec format is "g:&lt;hex code point&gt;[:&lt;colour&gt;]", with `Sky` as the default
        /// colour. A failure is not cached, so a bad spec is parsed again and falls back again on
        /// every call.
        /// </summary>
        private static ImageSource GlyphIcon(string key)
        {
            // Looked up again here because `Get` sends "g:" keys straight to this method without
            // checking the cache.
            if (Cache.TryGetValue(key, out ImageSource cachedGlyph)) return cachedGlyph;
            try
            {
                // Splitting "g:e719:#0078d4" gives ["g", "e719", "#0078d4"]. For "g:" alone, p[1]
                // is empty, `int.Parse` throws, and the catch returns the "info" icon.
                string[] p = key.Split(':');
                // The hex text is read as a Unicode code point. `char.ConvertFromUtf32` then turns
                // it into a one- or two-char string, and throws for invalid code points such as
                // surrogates.
                int code = int.Parse(p[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var color = (Color)ColorConverter.ConvertFromString(p.Length > 2 ? p[2] : Sky);
                // The character is laid out at 18 units in the glyph font, with a pixels-per-dip
                // of 1 so its size matches the 24-unit canvas.
                var ft = new FormattedText(char.ConvertFromUtf32(code), CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight, new Typeface(new FontFamily(GlyphFont), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 18, Frozen(color), 1);
                // The origin centres the text box on the canvas. A glyph 18 wide and 24 tall
                // starts at (3, 0).
                var geo = ft.BuildGeometry(new Point((24 - ft.Width) / 2, (24 - ft.Height) / 2));
                geo.Freeze();
                var g = new DrawingGroup();
                // The same transparent 24×24 backing as in `Get` keeps glyph icons the same size
                // and alignment as vector icons.
                g.Children.Add(new GeometryDrawing(Brushes.Transparent, null, Geometry.Parse("M0,0 H24 V24 H0 Z")));
                // `BuildGeometry` returns outlines only, so the colour has to be applied again as
                // this drawing's fill.
                g.Children.Add(new GeometryDrawing(Frozen(color), null, geo));
                g.Freeze();
                var img = new DrawingImage(g);
                img.Freeze();
                // Only successful glyph builds are stored, under the full spec string.
                Cache[key] = img;
                return img;
            }
            catch (Exception) { return Get("info"); }
        }
    }
}
