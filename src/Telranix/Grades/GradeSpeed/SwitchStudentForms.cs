using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Galmeza.WebParsing;

namespace Telranix.Grades.GradeSpeed
{
    /// <summary>
    /// A file-safe key for a grade's detail link, used to name its cache file.
    /// </summary>
    public class GradeLinkDetail
    {
        public string FileNameKey { get; }

        public GradeLinkDetail(string url)
        {
            FileNameKey = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(url ?? "")));
        }
    }

    /// <summary>
    /// The form of a page that had one student selected in the student drop-down; posting it
    /// with another student in the drop-down switches the site to that student.
    /// </summary>
    public class SwitchStudentForm
    {
        public string SelectedStudentId { get; }
        public string StudentDropDownName { get; }
        public HtmlForm Form { get; }

        public SwitchStudentForm(string selectedStudentId, string dropDownName, Html page)
        {
            SelectedStudentId = selectedStudentId;
            StudentDropDownName = dropDownName;
            Form = page.Forms.FindForm(new[] { dropDownName });
            // The drop-down posts back on change, as the browser's __doPostBack would.
            Form.SetElementValue("__EVENTTARGET", dropDownName);
        }
    }

    public class SwitchStudentForms : List<SwitchStudentForm>
    {
        public bool Contains(string studentId)
        {
            return Exists(f => f.SelectedStudentId == studentId);
        }

        /// <summary>
        /// The index of the first form saved with another student selected, or -1.
        /// </summary>
        public int GetFirstNonMatching(string studentId)
        {
            return FindIndex(f => f.SelectedStudentId != studentId);
        }
    }
}
