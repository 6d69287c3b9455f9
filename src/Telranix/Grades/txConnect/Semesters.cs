using System;
using System.Collections.Generic;
using Galmeza.WebParsing;
using HtmlAgilityPack;

namespace Telranix.Grades.txConnect
{
    /// <summary>
    /// The semester links of a portal page: &lt;div class="semesters"&gt;&lt;a class="selected"
    /// href="javascript:__doPostBack('…','1')"&gt;1&lt;/a&gt;…&lt;/div&gt;. A null page has none.
    /// </summary>
    public class Semesters : List<SemesterInfo>
    {
        public LoginCredentials Credentials { get; private set; }
        public Student Student { get; private set; }
        public HtmlResponse Page { get; private set; }
        internal HtmlForm Form { get; private set; }

        public Semesters(LoginCredentials credentials, Student student, HtmlResponse page)
        {
            Credentials = credentials;
            Student = student;
            Page = page;
            if (page != null)
            {
                Form = page.Forms.AspNetForm();
                foreach (HtmlNode a in page.Find("div.semesters a"))
                {
                    int semester;
                    if (int.TryParse(a.DecodedInnerText().FixWhiteSpace(), out semester))
                    {
                        Add(new SemesterInfo(this, semester, a.GetDecodedAttributeValue("href"), a.HasCssClass("selected")));
                    }
                }
                Sort((x, y) => x.Semester.CompareTo(y.Semester));
            }
        }

        /// <summary>
        /// The semesters up to and including the selected one, in order (all when none is selected).
        /// </summary>
        public List<SemesterInfo> PreviousSemesters
        {
            get
            {
                SemesterInfo selected = Find(s => s.Selected);
                return FindAll(s => selected == null || s.Semester <= selected.Semester);
            }
        }
    }

    public class SemesterInfo
    {
        private string p_href;

        public Semesters Parent { get; private set; }
        public int Semester { get; private set; }
        public bool Selected { get; private set; }

        internal SemesterInfo(Semesters parent, int semester, string href, bool selected)
        {
            Parent = parent;
            Semester = semester;
            p_href = href;
            Selected = selected;
        }

        /// <summary>
        /// The page's form with this semester's postback set.
        /// </summary>
        public HtmlForm GetForm()
        {
            return new AspNetPostBack(Parent.Form, p_href).GetForm();
        }
    }
}
