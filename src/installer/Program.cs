using System;
using System.Windows.Forms;

namespace BelteVel {
    public static class Program {
        [STAThread]
        public static void Main() {
            Application.EnableVisualStyles();
            Application.Run(new SetupForm());
        }
    }
}
