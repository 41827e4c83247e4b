// Example host: does SYSPRO's part for the search pane and no more. It shows TORRANEX_MainSearch in a form,
// answers "GetSysproInfo" with the session and shows the smart tag of a link that is clicked. Runs on Windows.
using System;
using System.Windows.Forms;
using LanraNex;

namespace SysproHost
{
    internal static class Program
    {
        // The session of operator ADMIN in company L, as the SYSPRO stand-in's sample data knows them; no server is named
        private const string SessionXml =
            "<Variables><SystemVariables>" +
            "<IMPWRKParameters Value=\"\"/><IMPINIParameters Value=\"\"/><PortNumber Value=\"00000\"/>" +
            "<Operator Value=\"ADMIN\"/><NetworkUserName Value=\"ADMIN\"/><Company Value=\"L\"/>" +
            "<WCFBasedir Value=\"\"/><IPAddress Value=\"\"/><ServerName Value=\"\"/><WCFAddress Value=\"\"/>" +
            "</SystemVariables></Variables>";

        [STAThread]
        private static void Main()
        {
            Application.EnableVisualStyles();
            var search = new TORRANEX_MainSearch { Dock = DockStyle.Fill };
            search.MyGetSetSYSPRO += AnswerPane;
            var form = new Form { Text = "SYSPRO Enterprise Search", Width = 900, Height = 700 };
            form.Controls.Add(search);
            Application.Run(form);
        }

        private static void AnswerPane(ref string type, ref string value)
        {
            if (type == "GetSysproInfo")
                value = SessionXml;
            else if (type == "ShowSmartTag")
                MessageBox.Show(value, "Smart tag");
        }
    }
}
