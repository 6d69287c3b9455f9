namespace Telranix.Grades.GradeSpeed
{
	#region Definison Types

	/// <summary>
	/// GradeSpeed cell definition types.
	/// </summary>
	public enum GradeCellDefinitionTypes
	{
		/// <summary>
		/// Counts up by one from 1, so Other is 7.
		/// </summary>
		Teacher = 1,
		Course,
		Period,
		Cycle,
		Exam,
		Semester,
		Other,
	}

	/// <summary>
	/// Attendance cell definition types.
	/// </summary>
	public enum AttendanceCellDefinitionTypes
	{
		/// <summary>
		/// Counts up by one from 1, so Other is 4.
		/// </summary>
		Date = 1,
		Period,
		Description,
		Other,
	}

	#endregion
}
