namespace Telranix.Grades.Models
{
    /// <summary>
    /// A district's branded grade page as the backend sends it (JSON): its title, its colours (hex
    /// strings; empty keeps the app's own), the district with its login URLs, and an optional
    /// test district.
    /// </summary>
    public class BrandedGradeInfo
    {
        public string Title { get; set; }
        public string HighlightColor { get; set; }
        public string StudentHeaderBackgroundColor { get; set; }
        public string StudentHeaderTextColor { get; set; }
        public string LoginMessageTextColor { get; set; }
        public string TextColor { get; set; }
        public string DetailTextColor { get; set; }
        public string EmailLinkTextColor { get; set; }
        public string ValueTextColor { get; set; }
        public District District { get; set; }
        public District TestDistrict { get; set; }
    }
}

namespace Telranix.Grades
{
    public partial class Districts
    {
        /// <summary>
        /// The district offered besides the branded one for trying the app, if any.
        /// </summary>
        public TestDistrict TestDistrict { get; set; }

        /// <summary>
        /// Adds the branded district and gives it.
        /// </summary>
        public District Add(Models.BrandedGradeInfo branding)
        {
            branding.District.Districts = this;
            Add(branding.District);
            return branding.District;
        }
    }

    /// <summary>
    /// A district for trying the app with test accounts. It joins the district list, so a login can
    /// choose it and its saved accounts load with the others.
    /// </summary>
    public class TestDistrict
    {
        public TestDistrict(Districts districts, District district)
        {
            district.Districts = districts;
            districts.Add(district);
        }
    }
}
