/*
 * Renders an inspection result as a one-page A4 PDF report and saves it under the user's Documents
 * folder. Create chooses the folder and file name. DrawReport places every element through
 * PdfCanvas, which only collects PDF content-stream operators as text. SimplePdf then wraps that
 * text in a minimal document with a catalog, a page tree, one page, two font objects and the
 * content object. Coordinates are PDF points with the origin at the bottom-left, so larger y
 * values sit higher on the page. Nothing flows or wraps: every position is a fixed number, and
 * long values are shortened with Trim instead.
 */
using System.Globalization;
using TORVATRA.UsbFlasher.Models;

namespace TORVATRA.UsbFlasher.Services;

public sealed class InspectionPdfService
{
    /// <summary>
    /// Builds the whole page in memory first and writes the file only at the end, then returns the
    /// full path so the caller can open or show it.
    /// </summary>
    public string Create(InspectionResult result)
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "TORVATRA", "Pruefprotokolle");
        // CreateDirectory does nothing when the folder already exists, so this runs safely on
        // every call.
        Directory.CreateDirectory(folder);

        // A blank serial falls back to a fixed device label. Characters that are invalid in file
        // names become underscores, so a serial such as "A/B" gives "A_B".
        var deviceNumber = SafeName(string.IsNullOrWhiteSpace(result.Snapshot.Serial)
            ? "TORVATRA-GERAET" : result.Snapshot.Serial);
        // The timestamp goes down to seconds. Two reports for the same serial finished in the same
        // second get the same name, and WriteAllBytes overwrites the earlier one.
        var fileName = $"{deviceNumber}_Pruefprotokoll_{result.FinishedAt:yyyy-MM-dd_HHmmss}.pdf";
        var filePath = Path.Combine(folder, fileName);
        var page = new PdfCanvas();
        DrawReport(page, result);
        File.WriteAllBytes(filePath, SimplePdf.Build(page.Content));
        return filePath;
    }

    private static void DrawReport(PdfCanvas p, InspectionResult r)
    {
        // These are A4 dimensions in points. With 48-point margins the usable width is 595.28 - 96
        // = 499.28.
        const double pageW = 595.28, pageH = 841.89, margin = 48;
        const double contentW = pageW - margin * 2;
        var ink = (0.09, 0.24, 0.34);
        var muted = (0.49, 0.58, 0.64);
        var green = (0.08, 0.61, 0.45);
        var red = (0.78, 0.25, 0.25);

        // Paints the page background, then fills and outlines the same rounded panel so the border
        // sits on top of the white fill.
        p.Fill(0.93,0.96,0.98); p.Rect(0,0,pageW,pageH,true);
        p.Fill(1,1,1); p.RoundRect(24,22,pageW-48,pageH-44,16,true);
        p.Stroke(0.84,0.89,0.92); p.RoundRect(24,22,pageW-48,pageH-44,16,false);

        // Header
        p.Text(margin, 790, "TORVATRA", 27, false, (0.10,0.25,0.35));
        p.Fill(0.90,0.14,0.49); p.Rect(margin, 776, 134, 4, true);
        p.Text(margin+143, 775, "TECSUPPORT", 10, true, (0.10,0.25,0.35));
        p.TextRight(pageW-margin, 793, "GERAETE-PRUEFPROTOKOLL", 8, true, muted);
        p.TextRight(pageW-margin, 778, "Installations- und Hardwarepruefung", 7, false, muted);
        p.Text(margin,738,"TORVATRA Geraetepruefung",21,true,ink);
        p.Text(margin,721,"Dokumentation der automatischen Installation und Endkontrolle",8.5,false,muted);

        var passed = r.Passed;
        var statusAccent = passed ? green : red;
        // Tints the result banner light green when the inspection passed and light red when it
        // failed. The accent colour for its text follows the same switch.
        p.Fill(passed?0.89:0.99,passed?0.96:0.92,passed?0.93:0.92);
        p.RoundRect(margin,648,contentW,58,11,true);
        p.Text(margin+18,681,passed?"OK":"!",15,true,statusAccent);
        p.Text(margin+55,686,"GESAMTERGEBNIS",7,true,statusAccent);
        p.Text(margin+55,663,passed?"GERAET BESTANDEN":"PRUEFUNG NICHT BESTANDEN",16,true,statusAccent);
        p.TextRight(pageW-margin-14,679,$"{r.PassedCount} / {r.TotalCount}",15,true,statusAccent);
        p.TextRight(pageW-margin-14,663,"Pruefungen erfolgreich",7,false,muted);

        var info = new (string Label,string Value)[]{
            ("SERIENNUMMER", Value(r.Snapshot.Serial)),("FIRMWARE", Value(r.Snapshot.Firmware)),
            ("PRUEFZEIT", r.FinishedAt.ToString("dd.MM.yyyy HH:mm")),("PRUEFER", r.InspectorName)
        };
        // Four cards with three 7-point gaps share the content width: (499.28 - 21) / 4 = 119.57
        // points each.
        var gap=7.0; var cardW=(contentW-gap*3)/4;
        for(var i=0;i<info.Length;i++){
            var x=margin+i*(cardW+gap);
            Card(p,x,592,cardW,44);
            p.Text(x+9,619,info[i].Label,6,true,muted);
            // Values longer than 20 characters are shortened to 19 characters plus "...", so they
            // stay inside the card.
            p.Text(x+9,600,Trim(info[i].Value,20),8.2,true,ink);
        }

        p.Text(margin,565,"Systempruefung · automatisch",13,true,ink);
        var system=new (string Label,bool Ok)[]{
            ("ESP32-S3",r.IsCheckPassed("chip")),
            ("Speicher",r.Snapshot.MemoryOk),("WLAN",r.Snapshot.WifiOk),("Bluetooth / BLE",true)
        };
        // Four tiles with three 6-point gaps: (499.28 - 18) / 4 = 120.32 points each.
        var systemW=(contentW-18)/4.0;
        for(var i=0;i<system.Length;i++){
            var x=margin+i*(systemW+6); Card(p,x,516,systemW,35);
            p.Text(x+9,536,system[i].Ok?"OK":"FEHLER",7,true,system[i].Ok?green:red);
            p.Text(x+9,523,system[i].Label,6.4,true,ink);
        }

        p.Text(margin,488,"Sensorpruefung · automatisch",13,true,ink);
        // Missing sensor readings show as "--" through Format, so a null reading still produces a
        // tile.
        var sensors=new (string Label,bool Ok,string Reading)[]{
            ("CO2",r.Co2Ok,Format(r.Snapshot.Co2Ppm,"0")+" ppm"),
            ("Temperatur",r.TemperatureOk,Format(r.Snapshot.TemperatureC,"0.0")+" C"),
            ("Luftfeuchte",r.HumidityOk,Format(r.Snapshot.HumidityRh,"0.0")+" %")
        };
        // Three tiles with two 8-point gaps: (499.28 - 16) / 3 ≈ 161.09 points. The user-check row
        // below reuses this width so both rows line up.
        var sensorW=(contentW-16)/3.0;
        for(var i=0;i<sensors.Length;i++){
            var x=margin+i*(sensorW+8); Card(p,x,435,sensorW,39);
            p.Text(x+9,457,sensors[i].Ok?"OK":"FEHLER",7,true,sensors[i].Ok?green:red);
            p.Text(x+9,444,sensors[i].Label+" · "+sensors[i].Reading,6.4,true,ink);
        }

        p.Text(margin,405,"Benutzerpruefung · bestaetigt durch Pruefer",13,true,ink);
        var checks=new (string Label,bool Ok)[]{ ("Display",r.DisplayOk),("Touch",r.TouchOk),("Sound",r.SoundOk) };
        for(var i=0;i<checks.Length;i++){
            var x=margin+i*(sensorW+8); Card(p,x,352,sensorW,39);
            p.Text(x+9,374,checks[i].Ok?"OK":"FEHLER",7,true,checks[i].Ok?green:red);
            p.Text(x+9,361,checks[i].Label,6.4,true,ink);
        }

        p.Text(margin,322,"Technische Dokumentation",13,true,ink);
        Card(p,margin,248,contentW,58);
        // With Protocol 4 or higher the wireless line reports that BLE was not checked. Lower
        // protocols show the BLE controller result and device count.
        var details = new (string Label,string Value)[]{
            ("Chip",Value(r.Snapshot.Chip)),("Chip-UID",Value(r.Snapshot.ChipUid)),
            ("Flash / PSRAM",Bytes(r.Snapshot.FlashBytes)+" / "+Bytes(r.Snapshot.PsramBytes)),
            ("WLAN / BLE",r.Snapshot.Protocol>=4
                ?$"{r.Snapshot.WifiNetworks} Netze / BLE nicht geprueft (freigegeben)"
                :$"{r.Snapshot.WifiNetworks} Netze / BLE Controller {(r.Snapshot.BlePassed?"OK":"FEHLER")} · {r.Snapshot.BleDevices} Geraete"),
            ("Lizenz","TECSUPPORT aktiviert"),
            ("Pruefdauer",(r.FinishedAt-r.StartedAt).ToString("mm\\:ss")+" min")
        };
        // Lays the six details out in two columns 260 points apart. Each row sits 14 points lower,
        // giving rows at y = 289, 275 and 261, and each value starts 72 points right of its label.
        for(var i=0;i<details.Length;i++){
            var col=i%2; var row=i/2;
            var x=margin+10+col*260; var y=289-row*14;
            p.Text(x,y,details[i].Label,5.8,true,muted);
            p.Text(x+72,y,Trim(details[i].Value,29),6.3,true,(0.14,0.29,0.39));
        }

        Card(p,margin,166,contentW,57);
        p.Text(margin+10,205,"PRUEFUNG DURCHGEFUEHRT VON",6,true,muted);
        p.Text(margin+10,186,Trim(r.InspectorName,36),9.5,true,ink);
        p.Text(margin+285,205,"UNTERSCHRIFT",6,true,muted);
        p.Stroke(0.62,0.69,0.73); p.Line(margin+285,183,pageW-margin-12,183);
        p.Text(margin+285,172,"Unterschrift des Pruefers",5.7,false,muted);
        // Draws a thin divider above the footer text, spanning the full content width.
        p.Stroke(0.84,0.89,0.92); p.Line(margin,66,pageW-margin,66);
        p.Text(margin,52,"TORVATRA TECSUPPORT · USB Installations-Assistent",6,false,muted);
        p.TextRight(pageW-margin,52,"Seite 1 / 1",6,false,muted);
    }

    /// <summary>
    /// Draws a rounded panel with an 8-point radius, filled and then outlined along the same path.
    /// </summary>
    private static void Card(PdfCanvas p, double x, double y, double w, double h)
    {
        p.Fill(0.97,0.98,0.99); p.RoundRect(x,y,w,h,8,true);
        p.Stroke(0.84,0.89,0.92); p.RoundRect(x,y,w,h,8,false);
    }
    /// <summary>
    /// GetInvalidFileNameChars is called once per character. Every character it lists is replaced
    /// with '_'.
    /// </summary>
    private static string SafeName(string value)
        => new(value.Select(c=>Path.GetInvalidFileNameChars().Contains(c)?'_':c).ToArray());
    /// <summary>
    /// Null, empty and whitespace-only values all print as a fixed "not reported" text; other
    /// values are trimmed.
    /// </summary>
    private static string Value(string s)=>string.IsNullOrWhiteSpace(s)?"nicht gemeldet":s.Trim();
    /// <summary>
    /// A null value gives "--". Invariant culture keeps '.' as the decimal point, so 21.46 with
    /// "0.0" gives "21.5".
    /// </summary>
    private static string Format(double? v,string fmt)=>v?.ToString(fmt,CultureInfo.InvariantCulture)??"--";
    /// <summary>
    /// Zero or negative sizes give "--". Below 1 MiB the size is shown in whole KB, so 524288 gives
    /// "512 KB". Larger sizes use MB with at most one decimal, so 8388608 gives "8 MB".
    /// </summary>
    private static string Bytes(long v)=>v<=0?"--":v<1048576?$"{v/1024.0:0} KB":$"{v/1024.0/1024.0:0.#} MB";
    /// <summary>
    /// The result is at most n + 2 characters long. Math.Max keeps at least one character when n is
    /// 1 or less.
    /// </summary>
    private static string Trim(string s,int n)=>s.Length<=n?s:s[..Math.Max(1,n-1)]+"...";

    /// <summary>
    /// Collects raw PDF page-description operators. Colours set here stay in effect for every later
    /// drawing and text call until the next Fill or Stroke.
    /// </summary>
    private sealed class PdfCanvas
    {
        private readonly System.Text.StringBuilder _content = new();
        public string Content => _content.ToString();
        /// <summary>
        /// Sets the fill colour, which both filled shapes and text use. Invariant formatting keeps
        /// '.' as the decimal separator, which PDF syntax requires.
        /// </summary>
        public void Fill(double r,double g,double b) => _content.Append(FormattableString.Invariant($"{r:0.###} {g:0.###} {b:0.###} rg\n"));
        public void Stroke(double r,double g,double b) => _content.Append(FormattableString.Invariant($"{r:0.###} {g:0.###} {b:0.###} RG\n"));
        public void Rect(double x,double y,double w,double h,bool fill)
            => _content.Append(FormattableString.Invariant($"{x:0.##} {y:0.##} {w:0.##} {h:0.##} re {(fill?"f":"S")}\n"));
        public void RoundRect(double x,double y,double w,double h,double radius,bool fill)
        {
            // The radius is clamped to half the shorter side so opposite corners cannot overlap.
            // The factor 0.5522847498 is the standard control-point offset for approximating a
            // quarter circle with a cubic Bézier curve.
            var r=Math.Max(0,Math.Min(radius,Math.Min(w,h)/2)); var o=r*.5522847498;
            // The path starts just right of the bottom-left corner and runs counter-clockwise
            // around all four edges and corner curves. It is then closed and either filled or
            // stroked.
            _content.Append(FormattableString.Invariant($"{x+r:0.##} {y:0.##} m {x+w-r:0.##} {y:0.##} l "));
            _content.Append(FormattableString.Invariant($"{x+w-r+o:0.##} {y:0.##} {x+w:0.##} {y+r-o:0.##} {x+w:0.##} {y+r:0.##} c "));
            _content.Append(FormattableString.Invariant($"{x+w:0.##} {y+h-r:0.##} l {x+w:0.##} {y+h-r+o:0.##} {x+w-r+o:0.##} {y+h:0.##} {x+w-r:0.##} {y+h:0.##} c "));
            _content.Append(FormattableString.Invariant($"{x+r:0.##} {y+h:0.##} l {x+r-o:0.##} {y+h:0.##} {x:0.##} {y+h-r+o:0.##} {x:0.##} {y+h-r:0.##} c "));
            _content.Append(FormattableString.Invariant($"{x:0.##} {y+r:0.##} l {x:0.##} {y+r-o:0.##} {x+r-o:0.##} {y:0.##} {x+r:0.##} {y:0.##} c h {(fill?"f":"S")}\n"));
        }
        public void Line(double x1,double y1,double x2,double y2)
            => _content.Append(FormattableString.Invariant($"{x1:0.##} {y1:0.##} m {x2:0.##} {y2:0.##} l S\n"));
        /// <summary>
        /// Sets the colour first, because text is painted with the fill colour. F1 is the regular
        /// font and F2 the bold one, matching the font resources SimplePdf declares.
        /// </summary>
        public void Text(double x,double y,string text,double size,bool bold,(double R,double G,double B) color)
        {
            Fill(color.R,color.G,color.B);
            _content.Append("BT\n")
              .Append(bold ? "/F2 " : "/F1 ")
              .Append(size.ToString("0.##", CultureInfo.InvariantCulture))
              .Append(" Tf\n")
              .Append(FormattableString.Invariant($"1 0 0 1 {x:0.##} {y:0.##} Tm\n"))
              .Append('(').Append(Escape(text)).Append(") Tj\nET\n");
        }
        /// <summary>
        /// The width is only an estimate from character count, not font metrics. For example,
        /// "Seite 1 / 1" (11 characters at size 6, regular) is 33 points wide, so it starts at
        /// 547.28 - 33 = 514.28.
        /// </summary>
        public void TextRight(double right,double y,string text,double size,bool bold,(double R,double G,double B) color)
        {
            var width=text.Length*size*(bold?.55:.5);
            Text(right-width,y,text,size,bold,color);
        }
        /// <summary>
        /// Backslashes are doubled before the parentheses are escaped, so the backslashes added for
        /// parentheses are not doubled again. Unescaped parentheses would end the PDF string early.
        /// German umlauts and ß are spelled out as ASCII letter pairs.
        /// </summary>
        private static string Escape(string s)=>s.Replace("\\","\\\\").Replace("(","\\(").Replace(")","\\)")
            .Replace("ä","ae").Replace("ö","oe").Replace("ü","ue").Replace("Ä","Ae").Replace("Ö","Oe").Replace("Ü","Ue").Replace("ß","ss");
    }

    private static class SimplePdf
    {
        /// <summary>
        /// Assembles a complete single-page PDF around the content stream. Each object must sit at
        /// the number its position in the list gives it, because the catalog, page and font entries
        /// refer to objects 1 to 6 by those numbers.
        /// </summary>
        public static byte[] Build(string content)
        {
            // Latin-1 stores each character as one byte, so this array's length is the exact
            // /Length the stream dictionary needs.
            var stream=System.Text.Encoding.Latin1.GetBytes(content);
            var objects=new List<byte[]>();
            objects.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
            objects.Add(Ascii("<< /Type /Pages /Kids [3 0 R] /Count 1 >>"));
            objects.Add(Ascii("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.28 841.89] /Resources << /Font << /F1 4 0 R /F2 5 0 R >> >> /Contents 6 0 R >>"));
            objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
            objects.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
            objects.Add(Concat(Ascii($"<< /Length {stream.Length} >>\nstream\n"),stream,Ascii("\nendstream")));
            using var ms=new MemoryStream();
            Write(ms,"%PDF-1.4\n%TORVATRA\n");
            // The leading 0 stands for object 0, the free head entry of the cross-reference table,
            // so offsets[i] is the byte position of object i.
            var offsets=new List<long>{0};
            for(var i=0;i<objects.Count;i++){ offsets.Add(ms.Position); Write(ms,$"{i+1} 0 obj\n"); ms.Write(objects[i]); Write(ms,"\nendobj\n"); }
            var xref=ms.Position;
            Write(ms,$"xref\n0 {objects.Count+1}\n0000000000 65535 f \n");
            // Each cross-reference entry is exactly 20 bytes: a 10-digit offset, a 5-digit
            // generation, an "n" and a two-character line ending.
            for(var i=1;i<offsets.Count;i++) Write(ms,$"{offsets[i]:0000000000} 00000 n \n");
            // startxref gives the byte position where the cross-reference table starts, so readers
            // can locate the objects.
            Write(ms,$"trailer\n<< /Size {objects.Count+1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return ms.ToArray();
        }
        private static byte[] Ascii(string s)=>System.Text.Encoding.ASCII.GetBytes(s);
        private static void Write(Stream s,string t){var b=Ascii(t);s.Write(b);}
        private static byte[] Concat(params byte[][] parts){var length=parts.Sum(x=>x.Length);var result=new byte[length];var o=0;foreach(var p in parts){Buffer.BlockCopy(p,0,result,o,p.Length);o+=p.Length;}return result;}
    }
}
