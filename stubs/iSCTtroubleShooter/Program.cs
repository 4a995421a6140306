// Stand-in for the troubleshooter, an outside program. The real troubleshooter checks why the
// computer did not wake or update; this one only says that it is a stand-in.
using System;
using System.Windows.Forms;

namespace iSCTtroubleShooter
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            MessageBox.Show("This is a stand-in for the troubleshooter. The real troubleshooter checks why the computer did not wake or update.", "Troubleshooter");
        }
    }
}
