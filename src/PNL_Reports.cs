/*
 * Shows the service's report configurations in a list with a row of action buttons, and sends
 * every change to the service as a Msg through the client's main window. The shown actions never
 * edit the list themselves; rows change only when ListSetting is assigned, and each row keeps its
 * ReportSetting in Tag so that selections map back to IDs. Add and Edit open a modal
 * FRM_ReportSetting with the current e-mail groups and send its result only when the dialog ends
 * with OK.
 */
namespace EOnlineReports.eplug
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows.Forms;
    using Client;
    using QUADETOR.Remoting.Message;
    using QUADETOR.Remoting.Structures;

    /// <summary>
    /// The panel of the Reports window: the report configurations of the service and the actions on them.
    /// </summary>
    public class PNL_Reports : UserControl
    {
        /// <summary>
        /// The service is reached only through this window's SendMessage.
        /// </summary>
        private readonly Devices_Form frm;
        private readonly ListView LV_Reports = new ListView();
        private List<ReportSetting> listSetting = new List<ReportSetting>();

        /// <summary>
        /// The e-mail groups of the service, to choose from.
        /// </summary>
        public List<EmailGroupS> ListEmailGroups { get; set; }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="frm">The client's main window, through which the requests go to the service.</param>
        public PNL_Reports(Devices_Form frm)
        {
            this.frm = frm;
            ListEmailGroups = new List<EmailGroupS>();

            LV_Reports.Dock = DockStyle.Fill;
            LV_Reports.View = View.Details;
            LV_Reports.FullRowSelect = true;
            LV_Reports.HideSelection = false;
            foreach (string column in new[] { "ID", "Report", "File name", "Enabled", "Next send", "Last result" })
            {
                LV_Reports.Columns.Add(column, column == "Last result" ? 240 : 100);
            }
            // Double-click edits only when exactly one row is selected.
            LV_Reports.DoubleClick += (s, e) => EditSelected();

            FlowLayoutPanel buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
            // A new configuration starts enabled with EvaluatingTime -1, and AddReport sends it
            // only if the dialog is confirmed.
            AddButton(buttons, "Add", () => ShowSettingForm(new ReportSetting { enabled = true, EvaluatingTime = -1 }, AddReport));
            AddButton(buttons, "Edit", EditSelected);
            // With no rows selected, these buttons still send their message, with an empty ID
            // list.
            AddButton(buttons, "Remove", () => RemoveReports(SelectedIDs()));
            AddButton(buttons, "Enable", () => EnableReports(SelectedIDs(), true));
            AddButton(buttons, "Disable", () => EnableReports(SelectedIDs(), false));
            AddButton(buttons, "Send now", () => SendNow(SelectedIDs()));

            Controls.Add(LV_Reports);
            // The list is added before the buttons so the buttons dock to the top first and the
            // list fills the rest.
            Controls.Add(buttons);
        }

        /// <summary>
        /// The report configurations shown.
        /// </summary>
        public List<ReportSetting> ListSetting
        {
            get { return listSetting; }
            set
            {
                // A null value becomes an empty list, so the getter never returns null.
                listSetting = value ?? new List<ReportSetting>();
                // BeginUpdate and EndUpdate keep the list from repainting once per added row.
                LV_Reports.BeginUpdate();
                LV_Reports.Items.Clear();
                // Only the rows are sorted by ID; listSetting keeps the order it was given.
                foreach (ReportSetting setting in listSetting.OrderBy(s => s.ID))
                {
                    // The last entry of ListResults is shown; a null or empty list leaves the cell
                    // blank.
                    Result last = setting.ListResults == null ? null : setting.ListResults.LastOrDefault();
                    ListViewItem item = new ListViewItem(new[] { setting.ID.ToString(), setting.ReportName, setting.filename,
                        setting.enabled ? "Yes" : "No", setting.NextSend.ToString("g"), last == null ? "" : last.ToString() });
                    item.Tag = setting;
                    LV_Reports.Items.Add(item);
                }
                LV_Reports.EndUpdate();
            }
        }

        /// <summary>
        /// Asks the service for all report configurations.
        /// </summary>
        public void GetReports()
        {
            Send(new Msg("REPORTS_GETALLLOOPS"));
        }

        /// <summary>
        /// Reloads the configurations from the service.
        /// </summary>
        public void RefreshDB()
        {
            // This only sends a request; the rows change later, when ListSetting is assigned.
            GetReports();
        }

        public void AddReport(ReportSetting setting)
        {
            Msg Mes = new Msg("REPORTS_ADDLOOP");
            Mes.bd.ReportSetting = setting;
            Send(Mes);
        }

        public void EditReport(ReportSetting setting)
        {
            Msg Mes = new Msg("REPORTS_EDITLOOP");
            Mes.bd.ReportSetting = setting;
            Send(Mes);
        }

        public void RemoveReports(List<int> IDs)
        {
            Msg Mes = new Msg("REPORTS_REMOVELOOP");
            Mes.bd.ListInt = IDs;
            Send(Mes);
        }

        public void EnableReports(List<int> IDs, bool enable)
        {
            Msg Mes = new Msg("REPORTS_ENABLEDISABLELOOP");
            Mes.bd.ListInt = IDs;
            // Bool holds the target state that applies to every listed ID.
            Mes.bd.Bool = enable;
            Send(Mes);
        }

        public void SendNow(List<int> IDs)
        {
            Msg Mes = new Msg("REPORTS_SENDNOW");
            Mes.bd.ListInt = IDs;
            Send(Mes);
        }

        private void Send(Msg Mes)
        {
            frm.SendMessage(Mes);
        }

        private List<int> SelectedIDs()
        {
            // IDs are returned in the order the rows are selected.
            return LV_Reports.SelectedItems.Cast<ListViewItem>().Select(i => ((ReportSetting)i.Tag).ID).ToList();
        }

        private void EditSelected()
        {
            if (LV_Reports.SelectedItems.Count == 1)
            {
                // The setting passed is the same object that is stored in the row's Tag.
                ShowSettingForm((ReportSetting)LV_Reports.SelectedItems[0].Tag, EditReport);
            }
        }

        private void ShowSettingForm(ReportSetting setting, Action<ReportSetting> send)
        {
            // The dialog is disposed when the using block ends, after Apply has already been read.
            using (FRM_ReportSetting form = new FRM_ReportSetting(setting, ListEmailGroups))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The configured setting goes to AddReport or EditReport, whichever was passed
                    // in; any result other than OK sends nothing.
                    send(form.Apply());
                }
            }
        }

        private static void AddButton(Control parent, string text, Action action)
        {
            Button button = new Button { Text = text, AutoSize = true };
            button.Click += (s, e) => action();
            parent.Controls.Add(button);
        }
    }
}
