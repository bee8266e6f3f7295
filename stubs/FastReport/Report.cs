// Stand-in for the HIS's FastReport (not served by NuGet): only what PrescriptionTool calls, under the
// real library's public names. Export writes a one-page PDF that lists the template's parameters and values.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml.Linq;

namespace FastReport
{
    public class Report : IDisposable
    {
        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        internal readonly List<string> Lines = new List<string>();

        public void Load(string fileName)
        {
            foreach (XElement parameter in XDocument.Load(fileName).Descendants("Parameter"))
            {
                parameters[(string)parameter.Attribute("Name")] = null;
            }
        }

        public void SetParameterValue(string complexName, object value)
        {
            parameters[complexName] = value;
        }

        /// <summary>
        /// Prepare here only splits each name：value text into 45-character lines, whereas
        /// FastReport's Prepare runs the template's bands and data into prepared pages.
        /// </summary>
        public void Prepare()
        {
            Lines.Clear();
            foreach (KeyValuePair<string, object> parameter in parameters)
            {
                string text = parameter.Key + "：" + Convert.ToString(parameter.Value, CultureInfo.InvariantCulture);
                for (int i = 0; i < text.Length; i += 45)
                {
                    Lines.Add(text.Substring(i, Math.Min(45, text.Length - i)));
                }
            }
        }

        public void Export(FastReport.Export.ExportBase export, string fileName)
        {
            export.Write(this, fileName);
        }

        /// <summary>
        /// Dispose releases nothing in this stub, unlike FastReport's Report, which disposes its
        /// template objects and prepared pages.
        /// </summary>
        public void Dispose()
        {
        }
    }
}

namespace FastReport.Export
{
    public abstract class ExportBase
    {
        internal abstract void Write(Report report, string fileName);
    }
}

namespace FastReport.Export.Pdf
{
    public class PDFExport : ExportBase
    {
        internal override void Write(Report report, string fileName)
        {
            StringBuilder content = new StringBuilder("BT /F1 10 Tf 14 TL 40 800 Td");
            // Only the first 54 lines reach the single page and the rest are dropped, whereas
            // FastReport's PDF export writes every prepared page.
            for (int i = 0; i < report.Lines.Count && i < 54; i++)
            {
                content.Append(" <");
                foreach (char c in report.Lines[i])
                {
                    content.Append(((int)c).ToString("X4"));
                }
                content.Append("> ' ");
            }
            content.Append(" ET");
            string[] objects = new string[]
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
                "<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream",
                "<< /Type /Font /Subtype /Type0 /BaseFont /STSong-Light /Encoding /UniGB-UCS2-H /DescendantFonts [6 0 R] >>",
                "<< /Type /Font /Subtype /CIDFontType0 /BaseFont /STSong-Light /CIDSystemInfo << /Registry (Adobe) /Ordering (GB1) /Supplement 2 >> /FontDescriptor 7 0 R /W [1 95 500] >>",
                "<< /Type /FontDescriptor /FontName /STSong-Light /Flags 6 /FontBBox [-25 -254 1000 880] /ItalicAngle 0 /Ascent 880 /Descent -120 /CapHeight 880 /StemV 93 >>"
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            StringBuilder xref = new StringBuilder("xref\n0 8\n0000000000 65535 f \n");
            for (int i = 0; i < objects.Length; i++)
            {
                xref.Append(pdf.Length.ToString("D10") + " 00000 n \n");
                pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
            }
            int start = pdf.Length;
            pdf.Append(xref + "trailer\n<< /Size 8 /Root 1 0 R >>\nstartxref\n" + start + "\n%%EOF\n");
            File.WriteAllText(fileName, pdf.ToString(), Encoding.ASCII);
        }
    }
}
