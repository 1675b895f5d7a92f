/*
 * Holds build metadata as compile-time constants and combines some of them into one display
 * string, without reading the running assembly's attributes.
 */
using System;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Reflection;
using ENVIS.Facade;
using ENVIS.Model;

namespace EOnlineReports.eplug
{
    public static class VersionInformation
    {
        public const string WCREV = "17692";
        public const string MajorVersion = "2.5";
        public const string MinorVersion = "24.17692";
        /// <summary>
        /// Equals MajorVersion and MinorVersion joined by a dot, and ends with WCREV.
        /// </summary>
        public const string AssemblyFileVersion = "2.5.24.17692";
        public const string AssemblyVersion = "2.5.24.17692";
        public const string WCDATE = "2026/07/29 08:15:24";
        public const string WCBUILD = "2026/07/29 08:22:27";
        public const string ReleaseType = "R";
        public const string AssemblyName = "EOnlineReports.eplug";

        public static string FullVersionInfo
        {
            // The placeholders are out of argument order: {3} is WCDATE in parentheses and {2} is
            // ReleaseType, so "R" comes last.
            get { return String.Format("{0} rev. {1} ({3}) {2}", AssemblyName, VersionInformation.WCREV, VersionInformation.ReleaseType, VersionInformation.WCDATE); }
        }
    }
}
