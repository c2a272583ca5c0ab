// Stand-in for Internet Explorer's page model (mshtml), which can't run here: pages are parsed by
// HtmlAgilityPack, and the page's own markup stands in for what the user does with the mouse. The
// element with the autofocus attribute has the focus, and the element with the data-selected
// attribute is the text selection.
namespace mshtml
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using HtmlAgilityPack;

    public interface IHTMLElement
    {
        string tagName { get; }
        string outerHTML { get; }
        object getAttribute(string strAttributeName, int lFlags);
        void setAttribute(string strAttributeName, object AttributeValue, int lFlags);
    }

    public interface IHTMLImgElement
    {
        string src { get; set; }
    }

    public interface IHTMLWindow2
    {
        string name { get; }
        object document { get; }
    }

    public interface IHTMLSelectionObject
    {
        string type { get; }
        object createRange();
    }

    public interface IHTMLTxtRange
    {
        string htmlText { get; }
    }

    public class HTMLDocument
    {
        internal readonly HtmlDocument page = new HtmlDocument();

        /// <summary>
        /// Reads the page, so a file that is missing throws here.
        /// </summary>
        public HTMLDocument(Uri address)
        {
            url = address.AbsoluteUri;
            page.Load(address.LocalPath);
        }

        public string url { get; private set; }

        public IHTMLElement body
        {
            get { return Elements("//body|//frameset").FirstOrDefault(); }
        }

        public IHTMLElement activeElement
        {
            get { return Elements("//*[@autofocus]").FirstOrDefault() ?? body; }
        }

        public IHTMLSelectionObject selection
        {
            get { return new HTMLSelectionObject(Elements("//*[@data-selected]").FirstOrDefault()); }
        }

        public IEnumerable<IHTMLElement> images
        {
            get { return getElementsByTagName("IMG"); }
        }

        public FramesCollection frames
        {
            get { return new FramesCollection(this); }
        }

        public IEnumerable<IHTMLElement> getElementsByTagName(string name)
        {
            return Elements("//" + name.ToLowerInvariant());
        }

        internal IEnumerable<HTMLElement> Elements(string xpath)
        {
            return (page.DocumentNode.SelectNodes(xpath) ?? Enumerable.Empty<HtmlNode>()).Select(node => new HTMLElement(node));
        }
    }

    public class HTMLElement : IHTMLElement, IHTMLImgElement, IHTMLTxtRange
    {
        private readonly HtmlNode node;

        public HTMLElement(HtmlNode node)
        {
            this.node = node;
        }

        public string tagName
        {
            get { return node.Name.ToUpperInvariant(); }
        }

        public string outerHTML
        {
            get { return node.OuterHtml; }
        }

        public string htmlText
        {
            get { return node.OuterHtml; }
        }

        public string src
        {
            get { return node.GetAttributeValue("src", null); }
            set { node.SetAttributeValue("src", value); }
        }

        public object getAttribute(string strAttributeName, int lFlags)
        {
            return node.GetAttributeValue(strAttributeName, null);
        }

        public void setAttribute(string strAttributeName, object AttributeValue, int lFlags)
        {
            node.SetAttributeValue(strAttributeName, AttributeValue.ToString());
        }
    }

    /// <summary>
    /// The text selection: the element that carries data-selected, which is its own range.
    /// </summary>
    public class HTMLSelectionObject : IHTMLSelectionObject
    {
        private readonly HTMLElement selected;

        public HTMLSelectionObject(HTMLElement selected)
        {
            this.selected = selected;
        }

        public string type
        {
            get { return selected != null ? "Text" : "None"; }
        }

        public object createRange()
        {
            return selected;
        }
    }

    /// <summary>
    /// The page's FRAME elements, each a window.
    /// </summary>
    public class FramesCollection
    {
        private readonly HTMLDocument parent;
        private readonly List<HTMLElement> frames;

        public FramesCollection(HTMLDocument parent)
        {
            this.parent = parent;
            frames = parent.Elements("//frame").ToList();
        }

        public int length
        {
            get { return frames.Count; }
        }

        public object item(ref object pvarIndex)
        {
            return new HTMLWindow(parent, frames[(int)pvarIndex]);
        }
    }

    public class HTMLWindow : IHTMLWindow2
    {
        private readonly HTMLDocument parent;
        private readonly HTMLElement frame;

        public HTMLWindow(HTMLDocument parent, HTMLElement frame)
        {
            this.parent = parent;
            this.frame = frame;
        }

        public string name
        {
            get { return (string)frame.getAttribute("name", 0); }
        }

        /// <summary>
        /// Loaded when asked for, from the frame's src taken against the parent page's address.
        /// </summary>
        public object document
        {
            get { return new HTMLDocument(new Uri(new Uri(parent.url), (string)frame.getAttribute("src", 0))); }
        }
    }
}
