/*
 * Hosts the WPF Search element inside a Windows Forms user control and talks to its host through
 * the MyGetSetSYSPRO delegate, whose two ref strings carry a request type and a value. On load it
 * requests the connection information with GetSysproInfo and stores it in
 * Helper.SysproConnectionInfo before the Search element is created. Hyperlink clicks in that
 * element are passed back as ShowSmartTag requests. An AssemblyResolve handler, registered for the
 * control's lifetime, loads dependencies from the directory above the control's own folder.
 */
namespace LanraNex
{
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Windows.Forms;

    public class TORRANEX_MainSearch : UserControl
    {
        private Search _mainSearch;
        private IContainer components;
        private System.Windows.Forms.Integration.ElementHost MainElementHost;

        public event SYSPROGetSet MyGetSetSYSPRO;
        public delegate void SYSPROGetSet(ref string Param1, ref string Param2);
        private string _sysproBaseDirectory = @"C:\RND700\BASE\";
        private string _sysproBaseControlsDirectory = @"C:\RND700\BASE\Controls\";

        public TORRANEX_MainSearch()
        {
            // Replaces the field defaults with the parent of the folder holding this assembly and
            // its Controls subfolder, each ending in a backslash.
            _sysproBaseDirectory = Assembly.GetExecutingAssembly().Location;
            _sysproBaseDirectory = _sysproBaseDirectory.Substring(0, _sysproBaseDirectory.LastIndexOf(@"\"));
            _sysproBaseDirectory = Directory.GetParent(_sysproBaseDirectory) + @"\";
            _sysproBaseControlsDirectory = _sysproBaseDirectory + @"Controls\";
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            InitializeComponent();
        }

        private void TORRANEX_MainSearch_Load(object sender, EventArgs e)
        {
            try
            {
                // Runs before the Search element is constructed, so the connection information is
                // already stored. Any failure is shown in a message box, and the host stays empty.
                RetrieveSYSPROInfo();
                _mainSearch = new Search();
                _mainSearch.HyperlinkClicked += MainSearch_HyperlinkClicked;
                MainElementHost.Child = _mainSearch;
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Load Search", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void TORRANEX_MainSearch_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                // If loading failed, _mainSearch is null and the resulting exception is swallowed.
                _mainSearch.InvalidateVisual();
            }
            catch (Exception) { }
        }

        private void MainSearch_HyperlinkClicked(string HyperlinkContent)
        {
            try
            {
                // Requests go out only when the host has subscribed and there is content to show.
                if (MyGetSetSYSPRO != null && !string.IsNullOrEmpty(HyperlinkContent))
                {
                    var sType = "ShowSmartTag";
                    var sResult = HyperlinkContent;
                    MyGetSetSYSPRO(ref sType, ref sResult);
                }
            }
            catch (Exception error)
            {
                MessageBox.Show(error.Message, "Show Smart Tag", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }
        }

        private void RetrieveSYSPROInfo()
        {
            try
            {
                var sResult = string.Empty;
                var sType = "GetSysproInfo";
                // With no subscriber, Helper.SysproConnectionInfo keeps its earlier value.
                if (MyGetSetSYSPRO != null)
                {
                    MyGetSetSYSPRO(ref sType, ref sResult);
                    Helper.SysproConnectionInfo = sResult;
                }
            }
            catch (Exception)
            {
               throw;
            }
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                if (!string.IsNullOrEmpty(_sysproBaseDirectory))
                {
                    //Ignore case sensitivity & specific assembly info
                    string sAssemblyName = args.Name;
                    // Version, culture and key information after the first comma is removed, so
                    // only the simple name selects the file.
                    if (args.Name.Contains(","))
                        sAssemblyName = sAssemblyName.Substring(0, sAssemblyName.IndexOf(","));
                     var sAssemblyFullPath = string.Empty;
                    // Names containing Telerik (matched case-sensitively) are looked up in the
                    // Controls subfolder; returning null lets the normal load failure proceed.
                    if (sAssemblyName.Contains("Telerik"))
                        sAssemblyFullPath = _sysproBaseControlsDirectory + sAssemblyName + ".dll";
                    else
                        sAssemblyFullPath = _sysproBaseDirectory + sAssemblyName + ".dll";
                    if (File.Exists(sAssemblyFullPath))
                        return Assembly.LoadFrom(sAssemblyFullPath);
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            // Unhooked whether or not disposing is true, so the application-wide event stops
            // referring to this control.
            AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            MainElementHost = new System.Windows.Forms.Integration.ElementHost();
            SuspendLayout();
            MainElementHost.Dock = DockStyle.Fill;
            MainElementHost.Location = new Point(0, 0);
            MainElementHost.Name = "MainElementHost";
            MainElementHost.Size = new Size(248, 276);
            MainElementHost.TabIndex = 0;
            MainElementHost.Text = "elementHost1";
            MainElementHost.Child = null;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            Controls.Add(MainElementHost);
            Name = "TORRANEX_MainSearch";
            Size = new Size(248, 276);
            Load += TORRANEX_MainSearch_Load;
            Paint += TORRANEX_MainSearch_Paint;
            ResumeLayout(false);
        }
    }
}
