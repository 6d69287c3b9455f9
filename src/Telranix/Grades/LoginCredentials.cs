using System;
using System.Collections.ObjectModel;

namespace Telranix.Grades
{
    /// <summary>
    /// One saved account: a district login URL with a username and password (and, for a
    /// student login, the school).
    /// </summary>
    public class LoginCredentials
    {
        public District District { get; set; }
        public DistrictUrl DistrictUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public string SchoolId { get; set; }
        public string SchoolName { get; set; }

        /// <summary>
        /// The collection holding these credentials; set when they are added to one.
        /// </summary>
        public LoginCredentialsCollection Parent { get; internal set; }

        public LoginCredentials()
        {
        }

        public LoginCredentials(District district, DistrictUrl districtUrl, string username, string password, string schoolId = "", string schoolName = "")
        {
            District = district;
            DistrictUrl = districtUrl;
            Username = username;
            Password = password;
            SchoolId = schoolId;
            SchoolName = schoolName;
        }

        /// <summary>
        /// Identifies the account: the same district, login type and username (case ignored)
        /// give the same id.
        /// </summary>
        public string UserId
        {
            get { return District?.Id + "-" + DistrictUrl?.LoginType + "-" + (Username ?? "").ToLowerInvariant(); }
        }

        /// <summary>
        /// The folder of the login page, e.g. "http://h/pc/" for "http://h/pc/ParentLogin.aspx".
        /// </summary>
        public string BaseUrl
        {
            get { return new Uri(new Uri(DistrictUrl.Url), ".").AbsoluteUri; }
        }
    }

    public class LoginCredentialsCollection : Collection<LoginCredentials>
    {
        /// <summary>
        /// The districts the accounts were loaded against, which a login offers.
        /// </summary>
        public Districts Districts { get; set; }

        public int IndexOf(string userId)
        {
            for (int i = 0; i < Count; i++)
            {
                if (this[i].UserId == userId)
                {
                    return i;
                }
            }
            return -1;
        }

        public bool ValidIndex(int index)
        {
            return index > -1 && index < Count;
        }

        protected override void InsertItem(int index, LoginCredentials item)
        {
            item.Parent = this;
            base.InsertItem(index, item);
        }

        protected override void SetItem(int index, LoginCredentials item)
        {
            item.Parent = this;
            base.SetItem(index, item);
        }
    }
}
