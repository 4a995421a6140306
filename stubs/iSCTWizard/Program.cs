// Stand-in for the setup wizard, an outside program. The real wizard walks the user through the
// first settings and marks setup complete; this one only says that it is a stand-in.
using System;
using System.Windows.Forms;

namespace iSCTWizard
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            MessageBox.Show("This is a stand-in for the setup wizard. The real wizard completes the first setup of the agent.", "Setup wizard");
        }
    }
}
