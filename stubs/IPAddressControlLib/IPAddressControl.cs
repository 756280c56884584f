// Stand-in for the third-party IPAddressControlLib control, which no package registry serves:
// a plain TextBox holding the dotted address, with the two members the form's Designer sets.
using System.Windows.Forms;

namespace IPAddressControlLib
{
    public class IPAddressControl : TextBox
    {
        public bool AllowInternalTab { get; set; }

        public bool AutoHeight { get; set; }
    }
}
