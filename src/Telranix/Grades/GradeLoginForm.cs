using Galmeza.WebParsing;

namespace Telranix.Grades
{
    /// <summary>
    /// A portal's login form with the names of its fields; blank names are fields the portal
    /// does not have.
    /// </summary>
    public class GradeLoginForm
    {
        public Html Page { get; }
        public HtmlForm Form { get; }
        public DistrictUrl DistrictUrl { get; }
        /// <summary>
        /// Username and password are always set, even when their field names are blank.
        /// </summary>
        public string UsernameField = "";
        public string PasswordField = "";
        public string DistrictField = "";
        public string SchoolField = "";
        public string SubmitButtonField = "";

        public GradeLoginForm(Html page, HtmlForm form, DistrictUrl districtUrl)
        {
            Page = page;
            Form = form;
            DistrictUrl = districtUrl;
        }

        public void SetCredentials(LoginCredentials credentials)
        {
            // A null District gives a null id, which is written as an empty string below.
            SetCredentials(credentials.Username, credentials.Password, credentials.District?.Id, credentials.SchoolId);
        }

        /// <summary>
        /// Fills the fields and clicks the submit button.
        /// </summary>
        public void SetCredentials(string username, string password, string districtId, string schoolId)
        {
            Form.SetElementValue(UsernameField, username);
            Form.SetElementValue(PasswordField, password);
            if (!string.IsNullOrEmpty(DistrictField))
            {
                // A null id is written as an empty string, so the field is still filled.
                Form.SetElementValue(DistrictField, districtId ?? "");
            }
            if (!string.IsNullOrEmpty(SchoolField))
            {
                Form.SetElementValue(SchoolField, schoolId ?? "");
            }
            // Without a submit button name, the form is filled but not posted back. Submitting is
            // then left to the caller.
            if (!string.IsNullOrEmpty(SubmitButtonField))
            {
                // This comes last so that the postback carries every field set above.
                Form.ElementDoPostback(SubmitButtonField);
            }
        }
    }
}
