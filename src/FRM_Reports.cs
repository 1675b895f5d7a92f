namespace EOnlineReports.eplug
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;
    using Client;
    using DevExpress.XtraEditors;

    public class FRM_Reports : XtraForm
    {
        public PNL_Reports PNL_rep;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="frm"></param>
        public FRM_Reports(Devices_Form frm)
        {
            InitializeComponent();

            // The panel is built after InitializeComponent so its constructor gets the main form;
            // Location is overridden by Dock Fill, which sizes the panel to the whole client area.
            PNL_rep = new PNL_Reports(frm);
            PNL_rep.Location = new Point(0, 0);
            PNL_rep.Dock = System.Windows.Forms.DockStyle.Fill;

            this.Text = string.Format("{0} {1}", frm.AppName, Resources.GlobalTR.Reports);
            Controls.Add(PNL_rep);
            // Raising the panel to the top of the z-order keeps any control from
            // InitializeComponent from covering it.
            PNL_rep.BringToFront();

            // Runs only after the panel is docked and added.
            PNL_rep.GetReports();

            // Escape clicks the form's CancelButton, which here closes the form. The button is
            // never added to Controls, so it is never shown.
            Button CancelButton = new Button();
            CancelButton.Click += new EventHandler(Close);
            this.CancelButton = CancelButton;
        }

        /// <summary>
        /// Close the form.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Refresh DB after key pressed.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FRM_Reports_KeyDown(object sender, KeyEventArgs e)
        {
            // KeyPreview is set in InitializeComponent, so Ctrl+R reaches this handler whichever
            // control has focus.
            if (e.Control == true && e.KeyCode == Keys.R)
            {
                PNL_rep.RefreshDB();
            }
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FRM_Reports));
            this.SuspendLayout();
            // 
            // FRM_Reports
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.KeyPreview = true;
            this.Name = "FRM_Reports";
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FRM_Reports_KeyDown);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
