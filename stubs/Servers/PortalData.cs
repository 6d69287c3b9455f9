// Stand-in, not the product: the model of data/portals.json, the one data file that the stand-in
// portals (GradeSpeed, txConnect) and the backend's district list are rendered from. Dates in it
// are day offsets from today, so recent and upcoming work exists on any day.
using System.Text.Json;

namespace StandInServers
{
    public class PortalData
    {
        public List<PortalDistrict> Districts { get; set; } = new();
        public List<PortalAccount> Accounts { get; set; } = new();
        public List<PortalStudent> Students { get; set; } = new();

        static PortalData p_current;

        /// <summary>The data file, read once from the program's data/ folder.</summary>
        public static PortalData Current
        {
            get
            {
                if (p_current == null)
                {
                    var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "portals.json"));
                    p_current = JsonSerializer.Deserialize<PortalData>(json, new JsonSerializerOptions(JsonSerializerDefaults.Web));
                }
                return p_current;
            }
        }

        /// <summary>The date a day offset of the file stands for.</summary>
        public static DateTime Day(int offset)
        {
            return DateTime.Today.AddDays(offset);
        }

        public PortalDistrict District(string id)
        {
            return Districts.Find(d => d.Id == id);
        }

        public PortalStudent Student(string id)
        {
            return Students.Find(s => s.Id == id);
        }

        /// <summary>The account with this username (case ignored) for a district's login type.</summary>
        public PortalAccount Account(string districtId, string loginType, string username)
        {
            return Accounts.Find(a => a.District == districtId && a.LoginType == loginType
                && string.Equals(a.Username, username, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class PortalDistrict
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>"GradeSpeed" or "txConnect".</summary>
        public string Portal { get; set; }
        public List<PortalUrl> Urls { get; set; } = new();
        public List<PortalSchool> Schools { get; set; } = new();
        public int Semesters { get; set; }
        public int CyclesPerSemester { get; set; }
        public string GradeNote { get; set; }

        /// <summary>Cycles are numbered through the year: with 3 a semester, cycle 4 is in semester 2.</summary>
        public int SemesterOf(int cycle)
        {
            return (cycle - 1) / CyclesPerSemester + 1;
        }

        public PortalSchool School(string id)
        {
            return Schools.Find(s => s.Id == id);
        }
    }

    /// <summary>A login page: its login type ("Parent" or "Student") and path from the server root.</summary>
    public class PortalUrl
    {
        public string LoginType { get; set; }
        public string Path { get; set; }
    }

    public class PortalSchool
    {
        public string Id { get; set; }
        public string Name { get; set; }
    }

    public class PortalAccount
    {
        public string District { get; set; }
        public string LoginType { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        /// <summary>The school a student logs in at (student logins only).</summary>
        public string School { get; set; }
        public List<string> Students { get; set; } = new();
        /// <summary>txConnect: the grade page's show-blank-grades box is already checked (the portal keeps the choice).</summary>
        public bool BlankGrades { get; set; }
    }

    public class PortalStudent
    {
        public string Id { get; set; }
        /// <summary>"Last, First".</summary>
        public string Name { get; set; }
        public string Number { get; set; }
        public string School { get; set; }
        public List<PortalCourse> Courses { get; set; } = new();
        public List<PortalAttendance> Attendance { get; set; } = new();
    }

    public class PortalCourse
    {
        public string Name { get; set; }
        public string Period { get; set; }
        public string Teacher { get; set; }
        public string Email { get; set; }
        /// <summary>Graded cycles; a cycle not listed is blank.</summary>
        public List<PortalCycleGrade> Cycles { get; set; } = new();
        public List<PortalSemesterGrade> Exams { get; set; } = new();
        public List<PortalSemesterGrade> Averages { get; set; } = new();

        public PortalCycleGrade Cycle(int cycle)
        {
            return Cycles.Find(c => c.Cycle == cycle);
        }
    }

    public class PortalCycleGrade
    {
        public int Cycle { get; set; }
        public string Grade { get; set; }
        /// <summary>Missing assignments counted on the grade.</summary>
        public int Missing { get; set; }
        public List<PortalCategory> Categories { get; set; } = new();
    }

    public class PortalSemesterGrade
    {
        public int Semester { get; set; }
        public string Grade { get; set; }
    }

    public class PortalCategory
    {
        public string Name { get; set; }
        public string Weight { get; set; }
        public string Average { get; set; }
        public List<PortalAssignment> Assignments { get; set; } = new();
    }

    public class PortalAssignment
    {
        public string Id { get; set; }
        public string Name { get; set; }
        /// <summary>Day offsets from today.</summary>
        public int Assigned { get; set; }
        public int Due { get; set; }
        /// <summary>"" while ungraded; "Exc" when excused.</summary>
        public string Grade { get; set; }
        /// <summary>Counts the grade this many times (1 when not set).</summary>
        public int Weight { get; set; }
        public bool Missing { get; set; }
        public bool Dropped { get; set; }
        public string Description { get; set; }
        public string Note { get; set; }
    }

    public class PortalAttendance
    {
        /// <summary>Day offset from today.</summary>
        public int Day { get; set; }
        public string Period { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
