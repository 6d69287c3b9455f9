using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using Galmeza.WebParsing;

namespace Telranix.Grades
{
    public class Teacher
    {
        public FullName Name { get; }

        /// <summary>
        /// Takes the name from a cell or an e-mail link.
        /// </summary>
        public Teacher(HtmlNode node)
        {
            Name = new FullName(node.DecodedInnerText().FixWhiteSpace());
        }
    }

    public class Teachers : List<Teacher>
    {
        /// <summary>
        /// Adds a teacher unless the name is blank or already listed (case ignored).
        /// </summary>
        public void AddUnique(Teacher teacher)
        {
            string name = teacher.Name.OriginalString;
            if (name.Length > 0 && !this.Any(t => string.Equals(t.Name.OriginalString, name, StringComparison.OrdinalIgnoreCase)))
            {
                Add(teacher);
            }
        }

        public string AllNames
        {
            get { return string.Join("; ", this.Select(t => t.Name.OriginalString)); }
        }
    }
}
