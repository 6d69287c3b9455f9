namespace ParentConnectionMobile.Models
{
    /// <summary>
    /// An organisation as the backend describes it (JSON): its code and name, its site root
    /// (absolute, or relative to the backend) and the href of its default page.
    /// </summary>
    public class AppInstanceUrl
    {
        public string Code { get; set; }
        public string Name { get; set; }
        public string SiteRootUrl { get; set; }
        public string DefaultUrl { get; set; }
    }
}
