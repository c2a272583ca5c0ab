// Stand-in for Internet Explorer's browser object (SHDocVw), which can't run here: it opens a
// page from a file, as the browser navigates, and holds its page model (mshtml.cs).
namespace SHDocVw
{
    using System;
    using System.Runtime.InteropServices;
    using mshtml;
    using HtmlAgilityPack;

    [ComVisible(true)]
    [Guid("0002DF05-0000-0000-C000-000000000046")]
    public interface InternetExplorer
    {
        object Document { get; }
        string LocationName { get; }
    }

    public class InternetExplorerClass : InternetExplorer
    {
        private readonly HTMLDocument document;

        /// <summary>
        /// Opens a page given as a path, taken from the current folder, or as a file: address.
        /// </summary>
        public InternetExplorerClass(string page)
        {
            document = new HTMLDocument(new Uri(new Uri(Environment.CurrentDirectory + "/"), page));
        }

        public object Document
        {
            get { return document; }
        }

        /// <summary>
        /// The page's title, or its address when it has none.
        /// </summary>
        public string LocationName
        {
            get
            {
                HtmlNode title = document.page.DocumentNode.SelectSingleNode("//title");
                return title != null ? HtmlEntity.DeEntitize(title.InnerText) : document.url;
            }
        }
    }
}
