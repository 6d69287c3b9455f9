using System.Collections.Generic;

namespace Telranix.Grades
{
    /// <summary>
    /// The students of one account; the portal keeps one of them current per session.
    /// </summary>
    public class Students : List<Student>
    {
        public LoginCredentials Credentials { get; }
        public string CurrentStudentId { get; set; }

        public Students(LoginCredentials credentials)
        {
            Credentials = credentials;
        }

        public Student Add(string name, string studentId, string schoolName, string studentNumber)
        {
            var student = new Student(this, new FullName(name), studentId, schoolName, studentNumber);
            Add(student);
            return student;
        }

        /// <summary>
        /// The student whose id is CurrentStudentId, or null.
        /// </summary>
        public Student CurrentStudent
        {
            get { return Find(s => s.StudentId == CurrentStudentId); }
        }
    }

    public class Student
    {
        public Students Students { get; }
        public FullName Name { get; }
        public string StudentId { get; }
        public string SchoolName { get; set; }
        public string StudentNumber { get; }

        public Student(Students students, FullName name, string studentId, string schoolName, string studentNumber)
        {
            Students = students;
            Name = name;
            StudentId = studentId;
            SchoolName = schoolName;
            StudentNumber = studentNumber;
        }

        public bool IsCurrentStudent
        {
            get { return Students.CurrentStudentId == StudentId; }
        }
    }

    /// <summary>
    /// A person's name as the portal writes it (e.g. "Doe, John").
    /// </summary>
    public class FullName
    {
        /// <summary>
        /// The text exactly as given.
        /// </summary>
        public string RawValue { get; }

        public FullName(string name)
        {
            RawValue = name ?? "";
        }

        /// <summary>
        /// The name with its white space collapsed and trimmed.
        /// </summary>
        public string OriginalString
        {
            get { return string.Join(" ", RawValue.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries)); }
        }
    }
}
