/*
 * Builds one student's grade grid with links in both directions. Courses and Cycles each own lists
 * of CycleGrade, and normally the same CycleGrade object sits in both its course's list and its
 * cycle's list. Grades.Add merges a parsed TempCourse into the grid: it finds or creates the Cycle
 * through Cycles.GetCycle and the CycleGrade by course, then fills only fields that are still
 * blank. Cycles and cycle grades sort by semester, then grade type, then cycle number, and the
 * name helpers turn those keys into display text.
 */
using System;
using System.Collections.Generic;

namespace Telranix.Grades
{
	public class Grades
	{
        Student p_student;

        public Student Student { get { return p_student; } }

        Cycles p_cycles;

		public Cycles Cycles { get { return p_cycles; } }

        Courses p_courses;
        public Courses Courses { get { return p_courses; } }

        public string Note;

		public Course NewCourse()
		{
            // The course is tied to this student's Courses for its Student lookup but is not added
            // to the list; adding it is left to the caller.
            return new Course(p_courses);
		}

        public Grades(Student student)
        {
            p_student = student;
            p_courses = new Courses(student);
            p_cycles = new Cycles(student);
        }

        public void Add(TempCourse tempCourse)
        {
            // For each grade in the temp course, finds or creates the matching cycle and cycle
            // grade, merges the values, and makes sure the course lists that grade for that cycle.
            Course course = tempCourse.GetCourse(p_courses);
            foreach (TempCourseGrade tempGrade in tempCourse.Grades)
            {
                var cycle = p_cycles.GetCycle(tempGrade.CycleGradeType, tempGrade.CycleNumber, tempGrade.SemesterNumber);
                // Matches by reference, so a cycle holds at most one grade per Course object.
                var cycleGrade = cycle.Grades.ItemByCourse(course);
                if (cycleGrade == null)
                {
                    cycleGrade = new CycleGrade(course, cycle);
                    cycle.Grades.Add(cycleGrade);
                }
                MergeGrade(tempGrade, cycleGrade);
                // If the course has no grade for this cycle, the same object from the cycle's list
                // is added, so both sides share it. If it already has one, merging again only
                // fills fields that are still blank.
                var courseCycleGrade = course.Grades.ItemByCycle(cycle);
                if (courseCycleGrade == null)
                {
                    course.Grades.Add(cycleGrade);
                }
                else
                {
                    MergeGrade(tempGrade, courseCycleGrade);
                }
            } 
        }

        /// <summary>
        /// First value wins: each field is copied only while it is blank, so a later
        /// TempCourseGrade cannot overwrite an earlier one. For example, an existing GradeValue of
        /// "85" stays even if tempGrade has "90", while MissingAssignments of 0 counts as blank and
        /// takes a temp value of 3.
        /// </summary>
        void MergeGrade(TempCourseGrade tempGrade, CycleGrade cycleGrade)
        {
            if(string.IsNullOrEmpty(cycleGrade.GradeValue))
            {
                cycleGrade.GradeValue = tempGrade.GradeValue;
            }
            if (cycleGrade.ExternalId == null)
            {
                cycleGrade.ExternalId = tempGrade.ExternalId;
            }
            if (cycleGrade.MissingAssignments == 0)
            {
                cycleGrade.MissingAssignments = tempGrade.MissingAssignments;
            }
            if (string.IsNullOrEmpty(cycleGrade.Description))
            {
                cycleGrade.Description = tempGrade.Description;
            }
        }
    }

	public class Cycles : List<Cycle>
	{
		Student p_student;

        public Student Student{ get { return p_student; } }

		/// <summary>
		/// Linear search that must match all three keys; returns -1 when none does.
		/// </summary>
		public int IndexOf(CycleGradeTypes cycleGradeType, int cycleNumber, int semesterNumber)
		{
			for (int i = 0; i < this.Count; i++)
			{
				var cycle = this[i];
				if (cycle.CycleGradeType == cycleGradeType && cycle.CycleNumber == cycleNumber && cycle.SemesterNumber == semesterNumber)
				{
					return i;
				}
			}
			return -1;
		}

		public Cycle GetCycle(CycleGradeTypes cycleGradeType, int cycleNumber, int semesterNumber)
		{
            // Find-or-create. New cycles are appended, so the list stays in first-seen order until
            // it is sorted.
            int index = IndexOf(cycleGradeType, cycleNumber, semesterNumber);
			if (index > -1)
			{
                return this[index];
			}
			var cycle = new Cycle(this, cycleGradeType, cycleNumber, semesterNumber);
			this.Add(cycle);
			return cycle;
		}
        public Cycles(Student student)
        {
            p_student = student;
        }
	}

	public class Cycle : IComparer<Cycle>, IComparable<Cycle>
    {
        Cycles p_cycles;
        public Cycles Cycles { get { return p_cycles; } }
        CycleGrades p_grades;
        public CycleGrades Grades { get { return p_grades; } }
        CycleGradeTypes p_cycleGradeType;
		public CycleGradeTypes CycleGradeType { get { return p_cycleGradeType; } }
        int p_cycleNumber;
		public int CycleNumber { get { return p_cycleNumber; } }
        int p_semesterNumber;
        public int SemesterNumber { get { return p_semesterNumber; } }
		public string LongName { get { return GetCycleLongName(p_cycleGradeType, p_cycleNumber, p_semesterNumber); } }

		/// <summary>
		/// Each grade type uses only its relevant number: Cycle with 2 gives "2nd Grading Period",
		/// and Semester with 1 gives "1st Semester Average". Unlisted types give an empty string.
		/// </summary>
		public static string GetCycleLongName(CycleGradeTypes cycleGradeType, int cycleNumber, int semesterNumber)
		{
            switch (cycleGradeType)
            {
                case CycleGradeTypes.Cycle:
                    return AddOrdinal(cycleNumber) + " Grading Period";
                case CycleGradeTypes.FinalExam:
                    return "Final Exam";
                case CycleGradeTypes.SemesterExam:
                    return AddOrdinal(semesterNumber) + " Semester Exam";
                case CycleGradeTypes.Semester:
                    return AddOrdinal(semesterNumber) + " Semester Average";
                case CycleGradeTypes.Credits:
                    return ("Credits");
                case CycleGradeTypes.FinalGrade:
                    return ("Final Grade");
                default:
                    return "";
            }
        }

		public string ShortName { get { return GetCycleShortName(p_cycleGradeType, p_cycleNumber, p_semesterNumber); } }
		/// <summary>
		/// The teens are checked on the last two digits before the last digit is looked at, so 11
		/// gives "11th", 112 gives "112th", 21 gives "21st" and 102 gives "102nd". Zero and
		/// negative numbers get no suffix.
		/// </summary>
		public static string AddOrdinal(int num)
		{
			if (num <= 0)
			{
				return num.ToString();
			}
			else
			{
				switch (num % 100)
				{
					case 11:
					case 12:
					case 13:
						{
							return num + "th";
						}
					default:
						{
							switch (num % 10)
							{
								case 1:
									return num + "st";
								case 2:
									return num + "nd";
								case 3:
									return num + "rd";
								default:
									return num + "th";
							}
						}
				}
			}
		}


        /// <summary>
        /// Compact labels for the same keys: Cycle 3 gives "C3" and SemesterExam 2 gives "E2".
        /// </summary>
        public static string GetCycleShortName(CycleGradeTypes cycleGradeType, int cycleNumber, int semesterNumber)
		{
            switch (cycleGradeType)
            {
                case CycleGradeTypes.Cycle:
                    return "C" + cycleNumber;
                case CycleGradeTypes.FinalExam:
                    return ("E");
                case CycleGradeTypes.SemesterExam:
                    return ("E" + semesterNumber);
                case CycleGradeTypes.Semester:
                    return ("S" + semesterNumber);
                case CycleGradeTypes.FinalGrade:
                    return ("Final");
                case CycleGradeTypes.Credits:
                    return ("Credits");
                default:
                    return "";
            }
		}
        public Cycle(Cycles cycles, CycleGradeTypes cycleGradeType, int cycleNumber, int semesterNumber)
        {
            p_grades = new CycleGrades();
            p_cycles = cycles;
            p_cycleGradeType = cycleGradeType;
            p_cycleNumber = cycleNumber;
            p_semesterNumber = semesterNumber;
        }

		/// <summary>
		/// Ignores the instance it is called on. It orders by semester number, then by the grade
		/// type's underlying enum value, then by cycle number, so semester 1 cycle 3 sorts before
		/// semester 2 cycle 1.
		/// </summary>
		public int Compare(Cycle x, Cycle y)
		{
			var semesterComp = (x.SemesterNumber.CompareTo(y.SemesterNumber));
			if (semesterComp == 0)
			{
				var cycleTypeComp = x.CycleGradeType.CompareTo(y.CycleGradeType);
				if (cycleTypeComp == 0)
				{
					return x.CycleNumber.CompareTo(y.CycleNumber);
				}
				return cycleTypeComp;
			}
			return semesterComp;
		}
        public int CompareTo(Cycle other)
        {
            return Compare(this, other);
        }
    }



	public class Courses : List<Course>
	{
        Student p_student;
		public Courses( Student student)
		{
            p_student = student;
		}
		public Student Student { get { return p_student; } }

        /// <summary>
        /// Sorts each course's grades through CycleGrade.CompareTo; the order of the courses
        /// themselves is unchanged.
        /// </summary>
        public void SortGrades()
        {
            foreach(Course course in this)
            {
                course.Grades.Sort();
            }
        }
	}

	public class Course
	{
        Teachers p_teachers;
        public Teachers Teachers{ get { return p_teachers; } }
        public Course(Courses courses)
        {
            p_teachers = new Teachers();
            p_courses = courses;
            p_grades = new CycleGrades();
        }
        public string CourseName;
		public string Period;
        Courses p_courses;
		public Courses Courses { get { return p_courses; } }
        CycleGrades p_grades;
		public CycleGrades Grades { get { return p_grades; } }
		/// <summary>
		/// Reaches the student through the owning Courses, so a course built with a null Courses
		/// throws here.
		/// </summary>
		public Student Student { get { return p_courses.Student; } }
	}

	public class CycleGrades : List<CycleGrade>
	{
		/// <summary>
		/// Compares cycles by reference, so only the exact Cycle object from this student's Cycles
		/// list matches.
		/// </summary>
		public CycleGrade ItemByCycle(Cycle cycle)
		{
			foreach (CycleGrade cycleGrade in this)
			{
                if (cycleGrade.Cycle == cycle)
				{
					return cycleGrade;
				}
			}
			return null;
		}
		public CycleGrade ItemByCourse(Course course)
		{
			foreach (CycleGrade cycleGrade in this)
			{
				if (cycleGrade.Course == course)
				{
					return cycleGrade;
				}
			}
			return null;
		}
	}

	public class CycleGrade : IComparer<CycleGrade>, IComparable<CycleGrade>
    {
        Course p_course;
        Cycle p_cycle;
		public CycleGrade(Course course, Cycle cycle)
		{
            p_course = course;
			p_cycle = cycle;
		}
		public string GradeValue { get; set; }
		public string Description { get; set; }
		public object ExternalId;
		public int MissingAssignments;
        public Course Course { get { return p_course; } }
        public Cycle Cycle { get { return p_cycle; } }
        public Student Student { get { return p_course.Student; } }


        /// <summary>
        /// Applies the same ordering as Cycle.Compare through each grade's cycle; a grade with a
        /// null cycle would throw.
        /// </summary>
        public int Compare(CycleGrade x, CycleGrade y)
        {
            var semesterComp = (x.Cycle.SemesterNumber.CompareTo(y.Cycle.SemesterNumber));
            if (semesterComp == 0)
            {
                var cycleTypeComp = x.Cycle.CycleGradeType.CompareTo(y.Cycle.CycleGradeType);
                if (cycleTypeComp == 0)
                {
                    return x.Cycle.CycleNumber.CompareTo(y.Cycle.CycleNumber);
                }
                return cycleTypeComp;
            }
            return semesterComp;
		}

		public int CompareTo(CycleGrade other)
        {
            return Compare(this, other);
        }

        public string CourseName { get { return p_course.CourseName; } }

		public string ShortPeriod
		{
			get
			{
                // "3" and "03" both become "P3", text such as "A" is returned unchanged, and a
                // null or empty period gives an empty string.
                string period = p_course.Period;
				if (!string.IsNullOrEmpty(period))
				{
					int periodNumber = 0;
					if (Int32.TryParse(period, out periodNumber))
					{
						return ("P" + periodNumber);
					}
					return period;
				}
				return "";
			}
		}

		public string CourseDetails
		{
			get
			{
				// Always starts with the teacher line, and adds the description on a new line only
				// when one is set.
				var text = new System.Text.StringBuilder();
				text.Append(TeacherHeader);
				if ((!string.IsNullOrEmpty(Description)))
				{
					text.AppendLine();
					text.Append(Description);
				}
				return text.ToString();
			}
		}

        public string TeacherHeader { get { return "Teacher: " + TeacherName; } }

        public string TeacherName { get { return p_course.Teachers.AllNames; } }
    }
}
