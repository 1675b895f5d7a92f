// Stand-in for the ENVIS client's main window (not in this repository): its name and the one way that
// plugins send a message to the service.
using System;
using System.Windows.Forms;
using QUADETOR.Remoting.Message;

namespace Client
{
    public class Devices_Form : Form
    {
        public string AppName = "ENVIS";

        /// <summary>The connection to the service, set by the host.</summary>
        public Action<Msg> ServiceConnection;

        public Devices_Form()
        {
            Text = AppName;
        }

        public void SendMessage(Msg Mes)
        {
            if (ServiceConnection != null)
            {
                ServiceConnection(Mes);
            }
        }
    }
}
