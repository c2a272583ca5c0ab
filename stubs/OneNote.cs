// Stand-in for OneNote and its page import (Microsoft.Office.OneNote), which can't be had here:
// a section is a folder of the notebook, and each committed page is a new HTML file in it.
namespace Microsoft.Office.OneNote
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;

    public class Page
    {
        private readonly string sectionPath;
        private readonly List<OutlineObject> objects = new List<OutlineObject>();
        private string file;

        public Page(string sectionPath)
        {
            this.sectionPath = sectionPath;
        }

        public string Title { get; set; }

        public void AddObject(OutlineObject outline)
        {
            objects.Add(outline);
        }

        /// <summary>
        /// Writes the page into its section as a new file, never over an earlier page. A section
        /// that can't be written, such as a path that names a file, throws.
        /// </summary>
        public void Commit()
        {
            StringBuilder html = new StringBuilder("<HTML><HEAD><TITLE>" + WebUtility.HtmlEncode(Title) + "</TITLE></HEAD><BODY>");
            foreach (OutlineObject outline in objects)
            {
                html.AppendFormat("<DIV style=\"position:absolute; left:{0}pt; top:{1}pt\">", outline.Position.X, outline.Position.Y);
                foreach (HtmlContent content in outline.contents)
                {
                    html.Append(content.html);
                }
                html.Append("</DIV>");
            }
            html.Append("</BODY></HTML>");

            Directory.CreateDirectory(sectionPath);
            int n = 1;
            while (File.Exists(file = Path.Combine(sectionPath, "Page " + n + ".html")))
            {
                n++;
            }
            File.WriteAllText(file, html.ToString());
        }

        /// <summary>
        /// Shows the page: prints the path of its file.
        /// </summary>
        public void NavigateTo()
        {
            Console.WriteLine(Path.GetFullPath(file));
        }
    }

    public class HtmlContent
    {
        internal readonly string html;

        public HtmlContent(string html)
        {
            this.html = html;
        }
    }

    public class OutlineObject
    {
        internal readonly List<HtmlContent> contents = new List<HtmlContent>();

        public Position Position { get; set; }

        public void AddContent(HtmlContent content)
        {
            contents.Add(content);
        }
    }

    public class Position
    {
        internal readonly int X, Y;

        public Position(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public static class Application
    {
        /// <summary>
        /// Asks for the section on the console and returns the line typed.
        /// </summary>
        public static string PromptForSectionPath()
        {
            Console.Write("OneNote section to send to: ");
            return Console.ReadLine();
        }

        public static void Activate()
        {
            Console.WriteLine("OneNote brought to the front.");
        }
    }
}
