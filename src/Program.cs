using System;
using System.Linq;
using System.Windows.Forms;

namespace RidgeSetup
{
    internal static class Program
    {
        [STAThread]
        internal static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            var form = new SetupForm();
            // /quiet installs with no clicks: the run starts once the window is shown.
            if (args.Any(a => string.Equals(a, "/quiet", StringComparison.OrdinalIgnoreCase)))
                form.Shown += async (s, e) => await form.RunQuiet();
            Application.Run(form);
        }
    }
}
