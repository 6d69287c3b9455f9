namespace Telranix.Grades
{
    /// <summary>
    /// Login types.
    /// </summary>
    public enum LoginTypes
    {
        /// <summary>
        /// Starts at 1, so default(LoginTypes) is 0, which matches no member.
        /// </summary>
        Parent = 1,
        Student = 2,
    }
}
