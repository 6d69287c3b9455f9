/// <summary>
/// Cycle grade types.
/// </summary>
public enum CycleGradeTypes
{
    /// <summary>
    /// Starts at 1, so default(CycleGradeTypes) is 0, which matches no member.
    /// </summary>
    Cycle = 1,
    SemesterExam = 2,
    Semester = 3,
    FinalExam = 4,
    FinalGrade = 5,
    Credits = 6,
}
