using System;
using System.Windows.Forms;

namespace RevivalLauncher
{
    internal sealed class AppForm : Form
    {
        public Action OpenAdvanced { get; set; }
        public Action Unlinked { get; set; }
        public AppForm() => throw new NotImplementedException("issue 14");
    }
}
