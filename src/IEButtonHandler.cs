/*
 * Copies web content into a new OneNote page when its command runs in the browser that sited it.
 * The host must call SetSite first: it resolves the browser from the site through IServiceProvider
 * and keeps it, and until then Exec does nothing and GetSite fails. Exec follows focused frames
 * down to the innermost document and rewrites image and link URLs there to absolute ones. It then
 * wraps the selection or the whole body in HTML and reads the target section and options from the
 * current user's registry. Finally it writes a page holding a source line and the clip. Failures
 * are reported in message boxes rather than returned to the host.
 */
namespace IE2OneNote
{
    using System;
    using System.Runtime.InteropServices;
    using SHDocVw;
    using mshtml;
    using Microsoft.Office.OneNote;
    using Microsoft.Win32;

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    [Guid("F834F29F-717D-41ba-9ABF-14DA1BBE6147")]
    public class IEButtonHandler : IOleCommandTarget, IObjectWithSite
    {
        /// <summary>
        /// HRESULTs for ThrowExceptionForHR in GetSite; unchecked because both exceed int.MaxValue.
        /// </summary>
        private const int E_FAIL = unchecked((int)0x80004005);
        private const int E_NOINTERFACE = unchecked((int)0x80004002);

        /// <summary>
        /// Set at most once, by SetSite; null until the host supplies a site.
        /// </summary>
        protected InternetExplorer m_IWebBrowser2;
        protected object m_Site;

        // INTERFACE: IOleCommandTarget

        public void QueryStatus(Guid pguidCmdGroup,
                        uint cCmds,
                        ref OLECMD prgCmds, IntPtr pCmdText)
        {
            // Reports the one reachable command as supported and enabled for every group and id,
            // leaving pCmdText untouched.
            prgCmds.cmdf = OLECMDF.OLECMDF_SUPPORTED | OLECMDF.OLECMDF_ENABLED;
        }


        public void Exec(Guid pguidCmdGroup,
                     uint nCmdID,
                     OLECMDEXECOPT nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            if (nCmdID == 0 && nCmdexecopt != OLECMDEXECOPT.OLECMDEXECOPT_SHOWHELP && m_IWebBrowser2 != null) // only deal with this button, don't allow help
            {
                var mshtmldoc = m_IWebBrowser2.Document as HTMLDocument;
                if (mshtmldoc != null)
                {
                    HTMLDocument ntdoc = mshtmldoc;
                    int fcount = 0;
                    // Each pass matches the focused FRAME's name attribute against the window
                    // names in the frames collection and moves into that window's document. If no
                    // name matches, ntdoc stays the same, so the counter cap ends the loop: fcount
                    // is tested before it increments, so values 0 to 20 pass and at most 21 passes
                    // run.
                    while (ntdoc.activeElement.tagName == "FRAME" && fcount++ <= 20)
                    {
                        try
                        {
                            string name = (string)ntdoc.activeElement.getAttribute("name", 0);
                            for (int i = 0; i < ntdoc.frames.length; i++)
                            {
                                object index = i;
                                IHTMLWindow2 wind = (IHTMLWindow2)ntdoc.frames.item(ref index);
                                if (wind.name == name)
                                {
                                    ntdoc = wind.document as HTMLDocument;
                                    break;
                                }
                            }
                        }
                        catch (Exception)
                        {
                            System.Windows.Forms.MessageBox.Show("Sorry. Send to OneNote was unable to get the selected content correctly. It could not correctly handle the frame structure of the current page.");
                            return;
                        }
                    }

                    // Base for resolving relative paths, e.g. base ".../a/b.html" with src
                    // "img/x.png" resolves to ".../a/img/x.png".
                    Uri srcBase = new Uri(ntdoc.url);
                    // first go through and correct all links to use absolute URLs rather than relative URLs

                    // images
                    try
                    {
                        foreach (IHTMLImgElement img in ntdoc.images)
                        {
                            IHTMLElement el = (IHTMLElement)img;
                            // Flag 2 returns src as written in the markup rather than already
                            // expanded, so it can be resolved against srcBase here.
                            string src = (string)el.getAttribute("src", 2);
                            if (src != null)
                            {
                                // A src that cannot be parsed, like a bad href below, shows its
                                // message and skips the rest of the images.
                                Uri tmp = new Uri(srcBase, src);
                                // Writes into the live DOM, so the page shown in the browser is
                                // changed as well as the clip.
                                img.src = tmp.AbsoluteUri;
                            }
                        }
                    }
                    catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message); }
                    // outgoing links
                    try
                    {
                        foreach (IHTMLElement link in ntdoc.getElementsByTagName("A"))
                        {
                            string src = (string)link.getAttribute("href", 0);
                            if (src != null)
                            {
                                // Rewriting hrefs before the content is read below means the clip
                                // carries absolute links.
                                Uri tmp = new Uri(srcBase, src);
                                link.setAttribute("href", tmp.AbsoluteUri, 0);
                            }
                        }
                    }
                    catch (Exception ex) { System.Windows.Forms.MessageBox.Show(ex.Message); }

                    IHTMLSelectionObject selection = ntdoc.selection;
                    string content;
                    // A text selection contributes only its range's HTML, wrapped in BODY; any
                    // other selection type takes the whole body's outerHTML, which already
                    // includes the BODY tag.
                    if (selection.type.ToLower() == "text")
                    {
                        IHTMLTxtRange txrg = selection.createRange() as IHTMLTxtRange;
                        content = txrg.htmlText;
                        content = "<BODY>" + content + "</BODY>";
                    }
                    else
                    {
                        content = ntdoc.body.outerHTML;
                    }
                    content = "<HTML>" + content + "</HTML>";

                    // Opened writable; if the key is missing, reg is null and GetValue throws. A
                    // missing SectionPath value makes ToString throw. Either way the catch keeps
                    // the default section.
                    RegistryKey reg = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\SendToOneNoteFromIE", true);
                    string section = "Web Clippings.one";
                    try
                    {
                        section = reg.GetValue("SectionPath").ToString();
                        // Only the exact string "True" prompts. The prompt's result replaces
                        // SectionPath, and if the prompt throws, the SectionPath value already
                        // read is kept.
                        if ((string)reg.GetValue("AlwaysPrompt") == "True")
                        {
                            section = Microsoft.Office.OneNote.Application.PromptForSectionPath();
                        }
                    }
                    catch (Exception)
                    {
                        System.Windows.Forms.MessageBox.Show("Sorry. Cannot find the registry key that specifies the destination OneNote section. Web Clippings.one section will be used instead. You may be able to fix this in future by going to the Tools -> Send to OneNote Settings menu in Internet Explorer.");
                    }
                    finally
                    {
                        // reg is null when the key does not exist.
                        if (reg != null)
                        {
                            reg.Close();
                        }
                    }

                    try
                    {
                        Page newPage = new Page(section);
                        newPage.Title = m_IWebBrowser2.LocationName;

                        // The source line comes first in the outline, with the clip after it.
                        string notebookcontent = "<HTML><BODY>Pasted from &lt;" + ntdoc.url + "&gt;<P>&nbsp;</BODY></HTML>";

                        HtmlContent nb = new HtmlContent(notebookcontent);
                        HtmlContent clip = new HtmlContent(content);
                        OutlineObject oo = new OutlineObject();
                        oo.AddContent(nb);
                        oo.AddContent(clip);
                        // Commit writes the page before NavigateTo shows it.
                        oo.Position = new Position(36, 36);
                        newPage.AddObject(oo);
                        newPage.Commit();
                        newPage.NavigateTo();

                        // Reopened because the first handle was closed in the finally above.
                        reg = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\SendToOneNoteFromIE", true);
                        if (reg != null)
                        {
                            try
                            {
                                // Only the exact string "True" brings OneNote forward; the key is
                                // closed whether or not activation throws.
                                string go = (string)reg.GetValue("SwitchToOneNote");
                                if (go == "True")
                                {
                                    Microsoft.Office.OneNote.Application.Activate();
                                }
                            }
                            finally
                            {
                                reg.Close();
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Any failure from page creation through activation ends here, after the
                        // page may already have been committed.
                        System.Windows.Forms.MessageBox.Show("Sorry. Send to OneNote PowerToy could not create the page in OneNote for some reason. Perhaps the destination section is read only but there could be other reasons.");
                    }
                }
            }


        }

        // INTERFACE: IObjectWithSite

        void IObjectWithSite.SetSite(object pUnkSite)
        {
            // Keeps the first browser; later calls, null ones included, leave it unchanged.
            if (m_IWebBrowser2 != null)
            {
                return;
            }
            if (pUnkSite == null)
            {
                return;
            }
            m_Site = pUnkSite;

            // The cast in IEfromSite throws if the site lacks IServiceProvider, and the exception
            // returns to the host.
            m_IWebBrowser2 = this.IEfromSite(m_Site);
        }

        void IObjectWithSite.GetSite(ref Guid riid, out IntPtr ppvSite)
        {
            // Zeroed first so the out value is defined when an HRESULT is thrown: E_NOINTERFACE if
            // the browser lacks riid, E_FAIL if no browser is stored yet.
            ppvSite = IntPtr.Zero;
            if (m_IWebBrowser2 != null)
            {
                IntPtr punk = IntPtr.Zero;
                IntPtr pSite = Marshal.GetIUnknownForObject(m_IWebBrowser2);
                Marshal.QueryInterface(pSite, ref riid, out punk);
                // Releases the IUnknown. The reference that QueryInterface took goes to the caller
                // with the requested interface.
                Marshal.Release(pSite);
                if (!punk.Equals(IntPtr.Zero))
                {
                    ppvSite = punk;
                }
                else
                {
                    Marshal.ThrowExceptionForHR(E_NOINTERFACE);
                }
            }
            else
            {
                Marshal.ThrowExceptionForHR(E_FAIL);
            }
        }

        private InternetExplorer IEfromSite(object Site)
        {
            // The same GUID is passed as both service and interface id, and the result is cast to
            // InternetExplorer.
            Guid g = new Guid("{0002DF05-0000-0000-C000-000000000046}");
            IServiceProvider sp = (IServiceProvider)Site;

            return (InternetExplorer)sp.QueryService(ref g, ref g);
        }
    }
}
