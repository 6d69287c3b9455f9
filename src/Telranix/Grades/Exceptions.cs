using System;

namespace Telranix.Grades
{
    /// <summary>
    /// The portal rejected the username or password.
    /// </summary>
    public class LoginFailedException : Exception
    {
        public LoginFailedException()
            : base("Invalid username or password.")
        {
        }
    }

    /// <summary>
    /// An error whose message is meant for the user as it stands.
    /// </summary>
    public class SpecificErrorException : Exception
    {
        public SpecificErrorException(string message)
            : base(message)
        {
        }
    }
}
