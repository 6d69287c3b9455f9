using System.Collections.Generic;

namespace Telranix.Grades
{
    /// <summary>
    /// The grade portal a district URL leads to, which decides the API that reads it.
    /// </summary>
    public enum PortalTypes
    {
        GradeSpeed = 1,
        txConnect = 2,
    }

    /// <summary>
    /// A school district with its portal login URLs (one per login type).
    /// </summary>
    public class District
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public List<DistrictUrl> Urls { get; set; } = new List<DistrictUrl>();
        public Districts Districts { get; set; }
    }

    /// <summary>
    /// A portal login page; compared by reference, as the APIs do.
    /// </summary>
    public class DistrictUrl
    {
        public string Url { get; set; }
        public LoginTypes LoginType { get; set; }
        public PortalTypes PortalType { get; set; }
    }

    public class School
    {
        public string Id { get; }
        public string Name { get; }

        public School(string id, string name)
        {
            Id = id;
            Name = name;
        }
    }

    /// <summary>
    /// What a login page tells before anyone logs in.
    /// </summary>
    public class LoginStatus
    {
        public bool Enabled { get; }
        public List<string> Messages { get; }
        public List<School> Schools { get; }
        public string ProductName { get; }
        public string UsernameTitle { get; }
        public bool AllowRetry { get; }
        public string RawErrorMessage { get; }

        public LoginStatus(bool enabled, List<string> messages, List<School> schools, string productName, string usernameTitle, bool allowRetry, string rawErrorMessage)
        {
            Enabled = enabled;
            Messages = messages;
            Schools = schools;
            ProductName = productName;
            UsernameTitle = usernameTitle;
            AllowRetry = allowRetry;
            RawErrorMessage = rawErrorMessage;
        }
    }
}
