/*
 * Reads the portal's tab strip into a private list of tabs, each keeping its label, its postback
 * link and whether its list item carries the selected class. A caller looks a tab up by its
 * English or Spanish label and asks that tab for a form, which AspNetPostBack builds from the Tabs
 * form and the tab's own link. Unlike Semesters, Tabs does not read the form from the page, so the
 * caller must pass the page's ASP.NET form in. A null page leaves the list empty, so every lookup
 * then gives null.
 */
using System;
using System.Collections.Generic;
using Galmeza.WebParsing;
using HtmlAgilityPack;

namespace Telranix.Grades.txConnect
{
    /// <summary>
    /// The tab strip of a portal page: &lt;ul class="tabs"&gt;&lt;li class="selected"&gt;&lt;a
    /// href="javascript:__doPostBack('…','0')"&gt;Cycle Grades&lt;/a&gt;&lt;/li&gt;…&lt;/ul&gt;.
    /// </summary>
    public class Tabs
    {
        private List<TabInfo> p_tabs = new List<TabInfo>();

        public LoginCredentials Credentials { get; private set; }
        public Student Student { get; private set; }
        public HtmlResponse Page { get; private set; }
        internal HtmlForm Form { get; private set; }

        public Tabs(LoginCredentials credentials, Student student, HtmlResponse page, HtmlForm form)
        {
            Credentials = credentials;
            Student = student;
            Page = page;
            Form = form;
            if (page != null)
            {
                foreach (HtmlNode a in page.Find("ul.tabs li a"))
                {
                    // Selection is read from the li, the parent of the link, because the strip
                    // marks the list item and not the anchor; a link with no number in its text is
                    // still kept, unlike semester links.
                    p_tabs.Add(new TabInfo(this, a.DecodedInnerText().FixWhiteSpace(), a.GetDecodedAttributeValue("href"), a.ParentNode.HasCssClass("selected")));
                }
            }
        }

        /// <summary>
        /// The tab whose text is the English or the Spanish label (case ignored), or null.
        /// </summary>
        public TabInfo FindTabWithText(string english, string spanish)
        {
            return p_tabs.Find(t => String.Equals(t.Text, english, StringComparison.OrdinalIgnoreCase) || String.Equals(t.Text, spanish, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class TabInfo
    {
        private string p_href;

        internal string Text { get; private set; }
        public Tabs Parent { get; private set; }
        public bool Selected { get; private set; }

        internal TabInfo(Tabs parent, string text, string href, bool selected)
        {
            Parent = parent;
            Text = text;
            p_href = href;
            Selected = selected;
        }

        /// <summary>
        /// The page's form with this tab's postback set.
        /// </summary>
        public HtmlForm GetForm()
        {
            // Parent.Form is whatever form the constructor was given, so a tab of a Tabs built
            // with a null form has no page form to post back.
            return new AspNetPostBack(Parent.Form, p_href).GetForm();
        }
    }
}
