using System;
using System.Collections.Generic;

namespace Telranix.Grades
{
    /// <summary>
    /// One course row as read from one page, before Grades.Add merges it into the course that
    /// other pages (semesters, tabs) also show.
    /// </summary>
    public class TempCourse
    {
        public string CourseName = "";
        public string Period = "";
        public Teachers Teachers = new Teachers();
        public List<TempCourseGrade> Grades = new List<TempCourseGrade>();

        /// <summary>
        /// The course with the same name and period (case ignored), made and added on first
        /// sight, so every page's row of one course gives the same Course instance.
        /// </summary>
        public Course GetCourse(Courses courses)
        {
            Course course = courses.Find(c => string.Equals(c.CourseName, CourseName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(c.Period, Period, StringComparison.OrdinalIgnoreCase));
            if (course == null)
            {
                course = new Course(courses);
                course.CourseName = CourseName;
                course.Period = Period;
                courses.Add(course);
            }
            foreach (Teacher teacher in Teachers)
            {
                course.Teachers.AddUnique(teacher);
            }
            return course;
        }
    }

    public class TempCourseGrade
    {
        public CycleGradeTypes CycleGradeType;
        public int CycleNumber;
        public int SemesterNumber;
        public string GradeValue;
        public string Description;
        public object ExternalId;
        public int MissingAssignments;
    }
}
