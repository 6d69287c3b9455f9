using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Galmeza.WebParsing
{
    /// <summary>
    /// A WebForms postback, from a "__doPostBack" href or onclick script, or from a control whose
    /// onclick script posts back after its value is set.
    /// </summary>
    public class AspNetPostBack
    {
        private HtmlForm p_form;
        private string p_controlName;
        private string p_value;

        public AspNetPostBack(HtmlForm form, string href)
        {
            p_form = form;
            Script = new PostBackScript(href);
        }

        public AspNetPostBack(HtmlForm form, string controlName, string value)
        {
            p_form = form;
            p_controlName = controlName;
            p_value = value;
            Script = new PostBackScript(form?.GetElement(controlName)?.Script);
        }

        public PostBackScript Script { get; private set; }

        /// <summary>
        /// A copy of the form with the control's value and the postback's target and argument set.
        /// </summary>
        public HtmlForm GetForm()
        {
            HtmlForm form = p_form.Copy();
            form.SetElementValue(p_controlName, p_value);
            form.SetElementValue("__EVENTTARGET", Script.EventTarget);
            form.SetElementValue("__EVENTARGUMENT", Script.EventArgument);
            return form;
        }
    }

    /// <summary>
    /// Reads the target and argument of a "__doPostBack('t','a')" call, also when it is quoted
    /// inside another script (setTimeout('__doPostBack(\'t\',\'a\')', 0)) or entity-encoded more
    /// than once.
    /// </summary>
    public class PostBackScript
    {
        private static readonly Regex p_doPostBack = new Regex(@"__doPostBack\(\s*(['""])(.*?)\1\s*,\s*(['""])(.*?)\3\s*\)");

        public PostBackScript(string script)
        {
            string text = script ?? "";
            for (string previous = null; previous != text; )
            {
                previous = text;
                text = HtmlEntity.DeEntitize(text);
            }
            Match match = p_doPostBack.Match(text.Replace("\\'", "'").Replace("\\\"", "\""));
            IsDoPostBack = match.Success;
            EventTarget = match.Groups[2].Value;
            EventArgument = match.Groups[4].Value;
        }

        public bool IsDoPostBack { get; private set; }

        public string EventTarget { get; private set; }

        public string EventArgument { get; private set; }
    }

    /// <summary>
    /// A link on a WebForms page: a postback link gives the form posted back, any other link a GET
    /// of its URL. The link text does not change the request.
    /// </summary>
    public class AspNetHyperlink
    {
        private HtmlForm p_form;
        private string p_href;

        public AspNetHyperlink(HtmlForm form, string text, string href)
        {
            p_form = form;
            p_href = href;
        }

        public HtmlForm GetForm()
        {
            var postBack = new AspNetPostBack(p_form, p_href);
            if (postBack.Script.IsDoPostBack)
            {
                return postBack.GetForm();
            }
            return new HtmlForm(Galmeza.WebAPIClient.Utilities.UrlUtilities.GetRelativeUrl(p_form.Action, p_href), "GET", new HtmlInput[0]);
        }
    }
}
