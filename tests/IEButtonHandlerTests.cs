/*
 * Exercises IEButtonHandler as a browser toolbar command: each test writes an HTML page into a
 * fresh temporary folder, attaches a handler with Program.Attach, presses it through
 * IOleCommandTarget.Exec, and then checks the clip file written under the section folder and what
 * was printed to the console. The constructor and Dispose swap process-wide state (current
 * directory, Console.Out and a registry key under HKEY_CURRENT_USER), so parallel runs are
 * switched off here; otherwise two tests would clobber each other's folder and settings. Message
 * boxes are counted and closed by a timer in Press.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace IE2OneNote.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using Example;
    using Microsoft.Win32;
    using SHDocVw;
    using Xunit;

    /// <summary>
    /// Each test runs in a folder of its own, with the settings key holding SectionPath "Clips.one".
    /// </summary>
    public class IEButtonHandlerTests : IDisposable
    {
        private const string Settings = @"Software\Microsoft\SendToOneNoteFromIE";
        /// <summary>
        /// The trailing slash makes new Uri(folder).AbsoluteUri end in a slash, so appending
        /// "page.html" or "a.png" yields the expected absolute address.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + "/";
        private readonly string previousFolder = Environment.CurrentDirectory;
        private readonly TextWriter previousOut = Console.Out;
        private readonly StringWriter output = new StringWriter();

        public IEButtonHandlerTests()
        {
            Directory.CreateDirectory(folder);
            // Relative names such as "page.html" and "Clips.one" now resolve inside this folder,
            // which is why Clip can look up a section by its bare name.
            Environment.CurrentDirectory = folder;
            Console.SetOut(output);
            // Tests that need other settings add values to this same key before pressing.
            Registry.CurrentUser.CreateSubKey(Settings).SetValue("SectionPath", "Clips.one");
        }

        public void Dispose()
        {
            // Passing false avoids an exception when the key is already gone, as after
            // ExecUsesWebClippingsWithoutTheSettingsKey deletes it.
            Registry.CurrentUser.DeleteSubKeyTree(Settings, false);
            Console.SetOut(previousOut);
            Environment.CurrentDirectory = previousFolder;
            // The working directory is moved back first, since Windows will not delete a folder
            // that is the process's current directory.
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The default name matters: ExecSendsThePageWithAbsoluteAddresses expects "page.html" in
        /// the "Pasted from" line.
        /// </summary>
        private static IEButtonHandler Open(string html, string file = "page.html")
        {
            File.WriteAllText(file, html);
            return Program.Attach(file);
        }

        /// <summary>
        /// Presses the button and returns how many message boxes it showed, closing each.
        /// </summary>
        private static int Press(IEButtonHandler button, uint command = 0, OLECMDEXECOPT option = OLECMDEXECOPT.OLECMDEXECOPT_DODEFAULT)
        {
            // A set, so a box still open across two ticks is counted only once.
            HashSet<Form> boxes = new HashSet<Form>();
            // A Windows Forms timer ticks from the message loop that a modal message box runs, so
            // it can close the box while Exec is still blocked inside it.
            using (Timer timer = new Timer { Interval = 50 })
            {
                timer.Tick += delegate
                {
                    // ToList snapshots the forms because Close removes them from OpenForms during
                    // the loop.
                    foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
                    {
                        boxes.Add(box);
                        box.Close();
                    }
                };
                timer.Start();
                ((IOleCommandTarget)button).Exec(Guid.Empty, command, option, IntPtr.Zero, IntPtr.Zero);
            }
            // Zero means Exec finished without showing any box.
            return boxes.Count;
        }

        private static string Clip(string section = "Clips.one")
        {
            // Single throws unless the section folder holds exactly one file, so every caller also
            // checks that exactly one clip was written.
            return File.ReadAllText(Directory.GetFiles(section).Single());
        }

        [Fact]
        public void QueryStatusReportsSupportedAndEnabled()
        {
            // Starts zeroed; QueryStatus must fill in cmdf for the assertion to pass.
            OLECMD state = new OLECMD();
            ((IOleCommandTarget)Open("<body></body>")).QueryStatus(Guid.Empty, 1, ref state, IntPtr.Zero);
            Assert.Equal(OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED, state.cmdf);
        }

        [Fact]
        public void SetSiteKeepsTheFirstBrowserAndIgnoresNull()
        {
            IObjectWithSite button = new IEButtonHandler();
            File.WriteAllText("second.html", "<title>Second</title><body></body>");
            // The null site must be ignored, the first browser kept, and the later site wrapping
            // null must not replace it; the clip then carries the title of second.html.
            button.SetSite(null);
            button.SetSite(new BrowserSite(new InternetExplorerClass("second.html")));
            button.SetSite(new BrowserSite(null));
            Assert.Equal(0, Press((IEButtonHandler)button));
            Assert.Contains("<TITLE>Second</TITLE>", Clip());
        }

        /// <summary>
        /// Matches the native IObjectWithSite::GetSite shape: the interface pointer, the interface
        /// id, an out pointer and an HRESULT return.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int GetSiteCall(IntPtr button, ref Guid riid, out IntPtr site);

        [Fact]
        public void GetSiteAnswersOnlyForTheBrowserOnceSet()
        {
            IObjectWithSite button = new IEButtonHandler();
            Guid browser = typeof(InternetExplorer).GUID, other = Guid.NewGuid(), withSite = typeof(IObjectWithSite).GUID;
            IntPtr site, native;
            // Before any site is set, GetSite fails with E_FAIL.
            Assert.Equal(unchecked((int)0x80004005), Assert.ThrowsAny<Exception>(() => button.GetSite(ref browser, out site)).HResult);
            button = Open("<body></body>");
            // As the browser calls it: through the vtable, releasing each pointer it gets.
            Marshal.QueryInterface(Marshal.GetIUnknownForObject(button), ref withSite, out native);
            // Reads the vtable pointer, then slot 4: IUnknown fills slots 0 to 2 and SetSite slot
            // 3, each IntPtr.Size bytes wide.
            GetSiteCall getSite = (GetSiteCall)Marshal.GetDelegateForFunctionPointer(Marshal.ReadIntPtr(Marshal.ReadIntPtr(native), 4 * IntPtr.Size), typeof(GetSiteCall));
            // Two calls, each followed by a release, check that every call hands out a pointer the
            // caller may release.
            for (int i = 0; i < 2; i++)
            {
                Assert.Equal(0, getSite(native, ref browser, out site));
                Assert.IsAssignableFrom<InternetExplorer>(Marshal.GetObjectForIUnknown(site));
                Marshal.Release(site);
            }
            // An interface id other than the browser's gives E_NOINTERFACE.
            Assert.Equal(unchecked((int)0x80004002), Assert.ThrowsAny<Exception>(() => button.GetSite(ref other, out site)).HResult);
        }

        [Fact]
        public void ExecSendsThePageWithAbsoluteAddresses()
        {
            Assert.Equal(0, Press(Open("<title>Clipped</title><body><p>Text <img src=\"a.png\"><a href=\"b.html\">b</a></p></body>")));
            string page = Clip(), address = new Uri(folder).AbsoluteUri;
            // The title comes back uppercased, and the body is wrapped in a DIV placed at 36pt
            // with an escaped "Pasted from" line naming the page address.
            Assert.Contains("<TITLE>Clipped</TITLE></HEAD><BODY><DIV style=\"position:absolute; left:36pt; top:36pt\"><HTML><BODY>Pasted from &lt;" + address + "page.html&gt;", page);
            // Relative src and href values are rewritten by prefixing the folder address.
            Assert.Contains("<HTML><body><p>Text <img src=\"" + address + "a.png\"><a href=\"" + address + "b.html\">b</a></p></body></HTML>", page);
            // The console receives the full path of the written clip file.
            Assert.Equal(Path.GetFullPath(Directory.GetFiles("Clips.one").Single()), output.ToString().Trim());
        }

        [Fact]
        public void ExecSendsJustTheSelection()
        {
            // The data-selected element stands for the selection, and only it is sent.
            Assert.Equal(0, Press(Open("<body><p>Left out</p><p data-selected>Chosen</p></body>")));
            Assert.Contains("<HTML><BODY><p data-selected>Chosen</p></BODY></HTML>", Clip());
            Assert.DoesNotContain("Left out", Clip());
        }

        [Fact]
        public void ExecSendsTheFocusedFrameThroughNestedFramesets()
        {
            Directory.CreateDirectory("inner");
            File.WriteAllText("inner/frames.html", "<frameset><frame name=\"left\" src=\"left.html\"><frame name=\"main\" src=\"main.html\" autofocus></frameset>");
            File.WriteAllText("inner/main.html", "<body>In the frame <img src=\"a.png\"></body>");
            // The outer autofocus frame loads inner/frames.html, whose autofocus "main" frame is
            // clipped; its a.png therefore resolves against inner/.
            IEButtonHandler button = Open("<frameset><frame name=\"top\" src=\"top.html\"><frameset><frame name=\"main\" src=\"top.html\"><frame name=\"inner\" src=\"inner/frames.html\" autofocus></frameset></frameset>");
            Assert.Equal(0, Press(button));
            Assert.Contains("<HTML><body>In the frame <img src=\"" + new Uri(folder).AbsoluteUri + "inner/a.png\"></body></HTML>", Clip());
        }

        [Fact]
        public void ExecAsksForTheSectionWhenAlwaysPrompt()
        {
            // Stored as the string "True"; the section name is then read from Console.In.
            Registry.CurrentUser.CreateSubKey(Settings).SetValue("AlwaysPrompt", "True");
            Console.SetIn(new StringReader("Asked.one"));
            Assert.Equal(0, Press(Open("<body>Asked</body>")));
            Assert.Contains("Asked", Clip("Asked.one"));
        }

        [Fact]
        public void ExecSwitchesToOneNoteAfterThePage()
        {
            Registry.CurrentUser.CreateSubKey(Settings).SetValue("SwitchToOneNote", "True");
            Assert.Equal(0, Press(Open("<body></body>")));
            // The clip path (ending in .html) is printed first, then the line about OneNote.
            Assert.EndsWith(".html" + Environment.NewLine + "OneNote brought to the front." + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void ExecUsesWebClippingsWithoutTheSettingsKey()
        {
            // Without the key, the section falls back to "Web Clippings.one" and one message box
            // is shown.
            Registry.CurrentUser.DeleteSubKeyTree(Settings);
            Assert.Equal(1, Press(Open("<body>Default</body>")));
            Assert.Contains("Default", Clip("Web Clippings.one"));
        }

        [Fact]
        public void ExecLeavesTheLinksAfterABadHrefAndStillSends()
        {
            // One box for the bad href: the link before it is made absolute, while it and the
            // links after it are left as written, and the page is still saved.
            Assert.Equal(1, Press(Open("<body><a href=\"a.html\">a</a><a href=\"http://[bad\">b</a><a href=\"c.html\">c</a></body>")));
            Assert.Contains("<a href=\"" + new Uri(folder).AbsoluteUri + "a.html\">a</a><a href=\"http://[bad\">b</a><a href=\"c.html\">c</a>", Clip());
        }

        [Fact]
        public void ExecSendsNothingWhenAFrameCannotBeRead()
        {
            // A frame whose source is missing shows one box and writes nothing.
            Assert.Equal(1, Press(Open("<frameset><frame name=\"main\" src=\"missing.html\" autofocus></frameset>")));
            Assert.False(Directory.Exists("Clips.one"));
        }

        [Fact]
        public void ExecTellsWhenTheSectionCannotBeWritten()
        {
            // A file named Clips.one blocks creating the section folder, so one box is shown and
            // nothing is printed.
            File.WriteAllText("Clips.one", "");
            Assert.Equal(1, Press(Open("<body></body>")));
            Assert.Equal("", output.ToString());
        }

        [Fact]
        public void ExecDoesNothingForOtherCommandsHelpOrWithoutSite()
        {
            IEButtonHandler button = Open("<body></body>");
            // Command 1 and the show-help option are ignored, as is a press on a handler with no
            // site.
            Assert.Equal(0, Press(button, 1));
            Assert.Equal(0, Press(button, 0, OLECMDEXECOPT.OLECMDEXECOPT_SHOWHELP));
            Assert.Equal(0, Press(new IEButtonHandler()));
            Assert.False(Directory.Exists("Clips.one"));
        }
    }
}
