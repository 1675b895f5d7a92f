/*
 * Opens or reactivates a single reports window over the main devices form and pushes
 * report-setting lists from incoming messages into that window's panel. Messages are ignored until
 * CreateForm has made a window with a panel, and every handled request type ends in FillReports.
 */
using System.Windows.Forms;

using ENVIS.Facade;
using QUADETOR.Remoting.Message;
using ENVIS.Model;

namespace EOnlineReports.eplug
{
    [PluginDescAttribute("cs", "ENVIS.Online protokoly", "Služba pro zasílání protokolů")]
    [PluginDescAttribute("ENVIS.Online Reporting", "Reporting service")]
    class ClientReport : ENVIS.Facade.IEOnlineReportClientPlugin
    {
        /// <summary>
        /// Holds the one reports window this plugin shows; it is replaced, not reused, once it is
        /// no longer visible.
        /// </summary>
        FRM_Reports FRM_Reports;

        public void CreateForm(object MainForm)
        {
            if (MainForm != null && MainForm is Client.Devices_Form)
            {
                // A missing or hidden window gets a new instance; a visible one is brought forward
                // instead.
                if (FRM_Reports == null || !FRM_Reports.Visible) 
                {
                    FRM_Reports = new FRM_Reports(MainForm as Client.Devices_Form);
                    FRM_Reports.Show();                    
                }
                else
                {
                    // A minimized window is restored first, so focusing it actually shows it.
                    if (FRM_Reports.WindowState == FormWindowState.Minimized)
                    {
                        FRM_Reports.WindowState = FormWindowState.Normal;
                    }
                    FRM_Reports.Focus();
                    FRM_Reports.BringToFront();
                }
            }
        }

        public void ProcessMessage(Msg Mes)
        {
            if (FRM_Reports != null && FRM_Reports.PNL_rep != null)
            {
                // All five request names cause the same list update; any other request is ignored.
                if (Mes.hd.Req == "REPORTS_GETALLLOOPS")
                {
                    FillReports(Mes);
                }

                if (Mes.hd.Req == "REPORTS_ADDLOOP")
                {
                    FillReports(Mes);
                }
                
                if (Mes.hd.Req == "REPORTS_EDITLOOP")
                {
                    FillReports(Mes);
                }
                if (Mes.hd.Req == "REPORTS_REMOVELOOP")
                {
                    FillReports(Mes);
                }
                if (Mes.hd.Req == "REPORTS_ENABLEDISABLELOOP")
                {
                    FillReports(Mes);
                }
            }
        }

        public void FillReports(Msg Mes)
        {
            if (FRM_Reports != null && 
                FRM_Reports.PNL_rep != null &&
                Mes != null &&
                Mes.bd != null &&
                Mes.bd.ListReportSetting != null)
            {
                // A message lacking a body or list leaves the panel's current list unchanged.
                FRM_Reports.PNL_rep.ListSetting = Mes.bd.ListReportSetting;
            }
        }
    }

}
