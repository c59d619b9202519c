using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace RevivalLauncher
{
    internal sealed class MainForm : Form
    {
        public string LinkPage { get; set; }
        public (ClientProfile Client, string[] Args)? LinkHost { get; set; }
        public Action SwitchToApp { get; set; }
        public IEnumerable<string> PageNames => throw new NotImplementedException("issue 13");
        public void ShowPage(string name) => throw new NotImplementedException("issue 13");
        public MainForm() => throw new NotImplementedException("issue 13");
    }
}
