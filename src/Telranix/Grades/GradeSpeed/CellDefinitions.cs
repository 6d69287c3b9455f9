using System.Collections.Generic;
using System.Text.RegularExpressions;
using Galmeza.WebParsing;

namespace Telranix.Grades.GradeSpeed
{
    public class GradeCellDefinition
    {
        public GradeCellDefinitionTypes DefinitionType;

        /// <summary>
        /// The grading period of a grade column; null for any other column.
        /// </summary>
        public Cycle Cycle;
    }

    /// <summary>
    /// The columns of a grades table, read from its header texts: Teacher, Course (or Class),
    /// Period, "Cycle N", "Exam N" and "Sem N", or their Spanish forms. Cycles before "Sem N"
    /// belong to semester N.
    /// </summary>
    public class GradeCellDefinitions : List<GradeCellDefinition>
    {
        /// <summary>
        /// Only whole headers match. The space is optional, so "cycle3" and "cycle 3" both match.
        /// The text is lowercased first, so the word group comes out lowercase for the switch.
        /// </summary>
        static readonly Regex NumberedHeader = new Regex(@"^(cycle|ciclo|exam|examen|sem|semestre)\s*(\d+)$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Cycles before any "Sem" header belong to semester 1. Take Cycle 1, Cycle 2, Sem 1, Cycle
        /// 1: the last Cycle 1 falls in semester 2.
        /// </summary>
        int p_semester = 1;

        public void Add(Cycles cycles, string headerText)
        {
            var definition = new GradeCellDefinition { DefinitionType = GradeCellDefinitionTypes.Other };
            // Lowercasing makes every comparison below case-insensitive.
            string text = headerText.FixWhiteSpace().ToLower();
            Match match = NumberedHeader.Match(text);
            if (match.Success)
            {
                // A digit run too large for int throws OverflowException.
                int number = int.Parse(match.Groups[2].Value);
                switch (match.Groups[1].Value)
                {
                    case "cycle":
                    case "ciclo":
                        definition.DefinitionType = GradeCellDefinitionTypes.Cycle;
                        // A cycle takes the current semester. Exams and semesters pass 0 as the
                        // cycle and use the header number as the semester.
                        definition.Cycle = cycles.GetCycle(CycleGradeTypes.Cycle, number, p_semester);
                        break;
                    case "exam":
                    case "examen":
                        definition.DefinitionType = GradeCellDefinitionTypes.Exam;
                        definition.Cycle = cycles.GetCycle(CycleGradeTypes.SemesterExam, 0, number);
                        break;
                    default:
                        definition.DefinitionType = GradeCellDefinitionTypes.Semester;
                        definition.Cycle = cycles.GetCycle(CycleGradeTypes.Semester, 0, number);
                        // Headers must be added left to right, or cycles land in the wrong
                        // semester.
                        p_semester = number + 1;
                        break;
                }
            }
            else
            {
                switch (text)
                {
                    case "teacher":
                    case "maestro":
                        definition.DefinitionType = GradeCellDefinitionTypes.Teacher;
                        break;
                    case "course":
                    case "class":
                    case "curso":
                    case "clase":
                        definition.DefinitionType = GradeCellDefinitionTypes.Course;
                        break;
                    case "period":
                    case "período":
                        definition.DefinitionType = GradeCellDefinitionTypes.Period;
                        break;
                }
            }
            // Every header adds exactly one definition, unknown ones as Other, so list indexes
            // line up with table columns.
            Add(definition);
        }

        public bool ValidIndex(int index)
        {
            // -1 and indexes past the last column are both invalid.
            return index > -1 && index < Count;
        }
    }

    public class AttendanceCellDefinition
    {
        public AttendanceCellDefinitionTypes DefinitionType;
    }

    /// <summary>
    /// The columns of an attendance table: Date, Period and Description (or Fecha, Período,
    /// Descripción); any other is Other.
    /// </summary>
    public class AttendanceCellDefinitions : List<AttendanceCellDefinition>
    {
        public void Add(string headerText)
        {
            var definition = new AttendanceCellDefinition { DefinitionType = AttendanceCellDefinitionTypes.Other };
            switch (headerText.FixWhiteSpace().ToLower())
            {
                case "date":
                case "fecha":
                    definition.DefinitionType = AttendanceCellDefinitionTypes.Date;
                    break;
                case "period":
                case "período":
                    definition.DefinitionType = AttendanceCellDefinitionTypes.Period;
                    break;
                case "description":
                case "descripción":
                    definition.DefinitionType = AttendanceCellDefinitionTypes.Description;
                    break;
            }
            // As with grades, one definition per header keeps indexes aligned with columns.
            Add(definition);
        }

        public bool ValidIndex(int index)
        {
            return index > -1 && index < Count;
        }
    }
}
