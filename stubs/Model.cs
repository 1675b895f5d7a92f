// Stand-in for the ENVIS model library (not in this repository): report definitions as a tree of named nodes,
// the settings stored in a database, the default report definitions and the plugin licence check.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace ENVIS.Model
{
    public enum ReportPeriod { Hour, Day, Week, Month, Quarter, Year }

    /// <summary>A report definition: what a report shows and the period that it covers.</summary>
    public class ReportDefinition
    {
        [XmlAttribute]
        public string Title;

        [XmlAttribute]
        public ReportPeriod Period = ReportPeriod.Day;
    }

    public class SettingTreeNode
    {
        [XmlAttribute]
        public string Name;

        public ReportDefinition Data;

        [XmlElement("Node")]
        public List<SettingTreeNode> Nodes = new List<SettingTreeNode>();

        public static SettingTreeNode LoadReportNodes(Stream stream)
        {
            using (stream)
            {
                return (SettingTreeNode)new XmlSerializer(typeof(SettingTreeNode)).Deserialize(stream);
            }
        }

        public static SettingTreeNode LoadReportNodes(ENVISSettings settings)
        {
            return settings == null ? null : settings.Reports;
        }

        /// <summary>Walks the tree from this node's children by the names of the path.</summary>
        public SettingTreeNode FindByPath(string[] path)
        {
            if (path == null || path.Length == 0)
            {
                return null;
            }
            SettingTreeNode node = this;
            foreach (string name in path)
            {
                node = node.Nodes.FirstOrDefault(n => n.Name == name);
                if (node == null)
                {
                    return null;
                }
            }
            return node;
        }
    }

    /// <summary>Settings stored in a database; "Reports.RepCfgs" holds report definitions.</summary>
    public class ENVISSettings
    {
        public SettingTreeNode Reports;
    }

    /// <summary>The plugin licence check. No licence can be had here: it always refuses.</summary>
    public class VerifyPluginLicense
    {
        public bool isPluginLicensed(Type plugin)
        {
            return false;
        }
    }
}

namespace QUADETOR.GUILib.Properties
{
    public static class Resources
    {
        /// <summary>The default report definitions.</summary>
        public static byte[] DefaultReport
        {
            get
            {
                using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("DefaultReport.xml"))
                using (MemoryStream copy = new MemoryStream())
                {
                    stream.CopyTo(copy);
                    return copy.ToArray();
                }
            }
        }
    }
}
