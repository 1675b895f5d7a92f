// Stand-in for the DevExpress libraries (commercial, not in this repository): only what the plugin calls.
using System;
using System.Windows.Forms;

namespace DevExpress.XtraEditors
{
    public class XtraForm : Form { }
}

namespace DevExpress.XtraPrinting
{
    public enum PdfJpegImageQuality { Lowest, Low, Medium, High, Highest }

    public class PdfExportOptions
    {
        public bool Compressed { get; set; }
        public bool ConvertImagesToJpeg { get; set; }
        public PdfJpegImageQuality ImageQuality { get; set; }
    }
}

namespace DevExpress.Xpo
{
    /// <summary>A connection to a database.</summary>
    public class Session : IDisposable
    {
        public virtual void Dispose() { }
    }
}
