using System;
using System.Collections.Generic;
using Galmeza.WebParsing;
using HtmlAgilityPack;

namespace Telranix.Grades.txConnect
{
    /// <summary>
    /// The student selector on every signed-in page, shown even for one student:
    /// &lt;div id="studentSelector"&gt;&lt;a class="selected" data-id="123"
    /// href="javascript:__doPostBack('…','123')"&gt;DOE, JANE&lt;/a&gt;…&lt;/div&gt;.
    /// </summary>
    public class StudentForms : List<StudentForm>
    {
        public string SelectedStudentId { get; private set; }

        public StudentForms(Html page)
        {
            foreach (HtmlNode a in page.Find("#studentSelector a"))
            {
                var form = new StudentForm(a.DecodedInnerText().FixWhiteSpace(), a.GetDecodedAttributeValue("data-id"), a.GetDecodedAttributeValue("href"));
                Add(form);
                if (a.HasCssClass("selected"))
                {
                    SelectedStudentId = form.StudentId;
                }
            }
        }

        public StudentForm this[string studentId]
        {
            get { return Find(s => s.StudentId == studentId); }
        }
    }

    public class StudentForm
    {
        private string p_href;

        public string StudentName { get; private set; }
        public string StudentId { get; private set; }

        internal StudentForm(string studentName, string studentId, string href)
        {
            StudentName = studentName;
            StudentId = studentId;
            p_href = href;
        }

        /// <summary>
        /// The page's ASP.NET form with the postback that selects this student.
        /// </summary>
        public HtmlForm GetForm(HtmlForm aspNetForm)
        {
            return new AspNetPostBack(aspNetForm, p_href).GetForm();
        }
    }
}
