/*
 * Opens or reuses a single reports window on the client's main form, and copies report settings
 * and e-mail groups from incoming messages into that window's panel. SetMainThread creates and
 * shows the window only when none exists or the existing one is hidden; otherwise it restores and
 * focuses it. ProcessMessage sends five loop-related request names to FillReports, which copies
 * the lists in the message body onto the panel. Messages that arrive before the window exists are
 * dropped.
 */
namespace EOnlineReports.eplug
{
    using ENVIS.Facade;
    using ENVIS.Model;
    using QUADETOR.Remoting.Message;
    using System;

	/// <summary>
	/// Client reporting plugin.
	/// </summary>
	[PluginID(770), PluginDesc("ENVIS.Online Reporting", "Reporting service"), PluginDesc("cs", "ENVIS.Online protokoly", "Služba pro zasílání protokolů"), PluginDesc("de", "ENVIS.Online Berichterstattung", "Report-Service.")]
	internal class ReportsClientPlugin : IOnlineReportsPlugin
    {
        /// <summary>
        /// Holds the one reports window that SetMainThread and message handling share. It stays
        /// null until a Devices_Form is first passed in.
        /// </summary>
        FRM_Reports FRM_Reports;

        /// <summary>
        /// Sets the reference to the mainthread form.
        /// </summary>
        /// <param name="MainForm"></param>
        public void SetMainThread(object MainForm)
        {
            if (MainForm != null && MainForm is Client.Devices_Form)
            {
                // A closed or hidden window is replaced by a new one, so reopening builds a fresh
                // panel and asks for the reports again.
                if (FRM_Reports == null || !FRM_Reports.Visible)
                {
                    FRM_Reports = new FRM_Reports(MainForm as Client.Devices_Form);
                    FRM_Reports.Show();
                }
                else
                {
                    if (FRM_Reports.WindowState == System.Windows.Forms.FormWindowState.Minimized) FRM_Reports.WindowState = System.Windows.Forms.FormWindowState.Normal;
                    FRM_Reports.Focus();
                    FRM_Reports.BringToFront();
                }
            }
        }

        /// <summary>
        /// Determines if this plugin is service plugin or normal application plugin.
        /// </summary>
        public bool isForService()
        {
            return false;
        }

        /// <summary>
        /// Processes incomming messages.
        /// </summary>
        /// <param name="Mes"></param>
        /// <param name="reply"></param>
        /// <param name="rtrn"></param>
        /// <returns></returns>
        public Msg ProcessMessage(Msg Mes, bool reply, bool rtrn)
        {
            // Messages that arrive while no window exists are ignored, not queued, so their data
            // is lost.
            if (FRM_Reports != null && FRM_Reports.PNL_rep != null)
            {
                if (Mes.hd.Req == "REPORTS_GETALLLOOPS")
                {
                    FillReports(Mes);
                }
                else if (Mes.hd.Req == "REPORTS_ADDLOOP")
                {
                    FillReports(Mes);
                }
                else if (Mes.hd.Req == "REPORTS_EDITLOOP")
                {
                    FillReports(Mes);
                }
                else if (Mes.hd.Req == "REPORTS_REMOVELOOP")
                {
                    FillReports(Mes);
                }
                else if (Mes.hd.Req == "REPORTS_ENABLEDISABLELOOP")
                {
                    FillReports(Mes);
                }
            }

            // Returns null for every request, so this plugin never produces a reply message.
            return null;
        }

        /// <summary>
        /// Fills the reports from MSG to the client.
        /// </summary>
        /// <param name="Mes"></param>
        public void FillReports(Msg Mes)
        {
            // Only ListReportSetting is checked, so a message with a null group list still
            // overwrites the panel's e-mail groups with null.
            if (FRM_Reports != null && FRM_Reports.PNL_rep != null && Mes != null && Mes.bd != null && Mes.bd.ListReportSetting != null)
            {
                FRM_Reports.PNL_rep.ListEmailGroups = Mes.bd.ListEmailGroups;
                FRM_Reports.PNL_rep.ListSetting = Mes.bd.ListReportSetting;
            }
        }

        /// <summary>
        /// Settings are not saved or loaded through this plugin, and any call to Load or Save
        /// throws NotSupportedException.
        /// </summary>
        public void Load()
        {
            throw new NotSupportedException();
        }

        public void Save()
        {
            throw new NotSupportedException();
        }
	}
}
