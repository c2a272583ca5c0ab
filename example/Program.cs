// Does the browser's part and no more: opens the page named on the command line, hands the button
// its site, asks for the button's state and presses it.
namespace Example
{
    using System;
    using IE2OneNote;
    using SHDocVw;

    /// <summary>
    /// The browser's site: its service lookup answers with the browser.
    /// </summary>
    public class BrowserSite : IE2OneNote.IServiceProvider
    {
        private readonly InternetExplorer browser;

        public BrowserSite(InternetExplorer browser)
        {
            this.browser = browser;
        }

        public object QueryService(ref Guid guidService, ref Guid riid)
        {
            return browser;
        }
    }

    public static class Program
    {
        /// <summary>
        /// Opens the page in the browser and hands the button the browser's site.
        /// </summary>
        public static IEButtonHandler Attach(string page)
        {
            IEButtonHandler button = new IEButtonHandler();
            ((IObjectWithSite)button).SetSite(new BrowserSite(new InternetExplorerClass(page)));
            return button;
        }

        [STAThread]
        public static void Main(string[] args)
        {
            IOleCommandTarget command = Attach(args[0]);
            OLECMD state = new OLECMD();
            command.QueryStatus(Guid.Empty, 1, ref state, IntPtr.Zero);
            Console.WriteLine("Button supported: {0}, enabled: {1}",
                (state.cmdf & OLECMDF.OLECMDF_SUPPORTED) != 0, (state.cmdf & OLECMDF.OLECMDF_ENABLED) != 0);
            command.Exec(Guid.Empty, 0, OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
