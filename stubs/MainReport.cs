// Stand-in for the ENVIS report renderer (not in this repository): a plain report that lays out the
// definition's title, the range, the records and the watermark, and exports them as a small one-page PDF.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using DevExpress.XtraPrinting;
using ENVIS.Business;
using ENVIS.Model;
using QUADETOR.Types;

namespace ENVIS
{
    public class MainReport : IDisposable
    {
        private readonly List<SmpMeasNameDB> records;
        private readonly ReportDefinition definition;
        private DateRange range;
        private List<string> lines;

        public string WatermarkText { get; set; }
        public bool ShowWatermark { get; set; }

        public MainReport(List<SmpMeasNameDB> records, IDataSource dataSource, object parameters, ReportDefinition definition)
        {
            this.records = records;
            this.definition = definition ?? new ReportDefinition();
        }

        public void Init() { }

        public void Init2() { }

        /// <summary>Sets the range, or with none the period of the definition that ends before time (now when MinValue).</summary>
        public DateRange SetRange(DateRange dateRange, DateTime time)
        {
            if (dateRange == null)
            {
                DateTime t = time == DateTime.MinValue ? DateTime.Now : time;
                DateTime end = t.Date;
                DateTime start;
                switch (definition.Period)
                {
                    case ReportPeriod.Hour: end = end.AddHours(t.Hour); start = end.AddHours(-1); break;
                    case ReportPeriod.Week: end = end.AddDays(-(((int)t.DayOfWeek + 6) % 7)); start = end.AddDays(-7); break;
                    case ReportPeriod.Month: end = new DateTime(t.Year, t.Month, 1); start = end.AddMonths(-1); break;
                    case ReportPeriod.Quarter: end = new DateTime(t.Year, (t.Month - 1) / 3 * 3 + 1, 1); start = end.AddMonths(-3); break;
                    case ReportPeriod.Year: end = new DateTime(t.Year, 1, 1); start = end.AddYears(-1); break;
                    default: start = end.AddDays(-1); break;
                }
                dateRange = new DateRange(start, end);
            }
            range = dateRange;
            return range;
        }

        public void CreateReport()
        {
            lines = new List<string> { definition.Title ?? "Report", "" };
            if (range != null)
            {
                lines.Add(string.Format("Range: {0:yyyy-MM-dd HH:mm} - {1:yyyy-MM-dd HH:mm}", range.DateMin, range.DateMax));
            }
            lines.Add("");
            foreach (SmpMeasNameDB record in records)
            {
                lines.Add(record.ToString());
            }
        }

        public void ExportToPDF(string path, PdfExportOptions options)
        {
            if (lines == null)
            {
                throw new InvalidOperationException("The report was not created");
            }
            StringBuilder content = new StringBuilder();
            if (ShowWatermark && !string.IsNullOrEmpty(WatermarkText))
            {
                content.AppendFormat("q 0.8 g BT /F1 40 Tf 0.7071 0.7071 -0.7071 0.7071 130 220 Tm ({0}) Tj ET Q\n", Escape(WatermarkText));
            }
            content.Append("BT /F1 12 Tf 50 790 Td 16 TL\n");
            foreach (string line in lines)
            {
                content.AppendFormat("({0}) '\n", Escape(line));
            }
            content.Append("ET\n");

            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
                string.Format("<< /Length {0} >>\nstream\n{1}endstream", content.Length, content),
            };
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            List<int> offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (int offset in offsets)
            {
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            }
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            File.WriteAllBytes(path, Bytes(pdf.ToString()));
        }

        /// <summary>One byte a character (so offsets are string lengths), as the font's encoding: Latin-1 and '?' for the rest.</summary>
        private static byte[] Bytes(string text)
        {
            byte[] bytes = new byte[text.Length];
            for (int i = 0; i < text.Length; i++)
            {
                bytes[i] = text[i] < 256 ? (byte)text[i] : (byte)'?';
            }
            return bytes;
        }

        private static string Escape(string text)
        {
            return text.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        }

        public void Dispose()
        {
            lines = null;
        }
    }
}
