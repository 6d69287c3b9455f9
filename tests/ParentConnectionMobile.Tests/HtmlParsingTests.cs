/*
 * Tests the HTML layer: the CSS selector subset that Find supports on a whole page and from a
 * node, how a form serializes its fields the way a browser submission would, how ASP.NET postback
 * links are read into post data, and how a script-encoded block is decoded and spliced back into
 * the page's raw HTML. Each test builds an Html from the fixed page URL and literal markup, then
 * checks results as joined strings, so both order and content are asserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Galmeza.WebParsing;
using HtmlAgilityPack;
using Xunit;

namespace ParentConnectionMobile.Tests
{
    /// <summary>The HTML layer that the portal parsers read pages through.</summary>
    public class HtmlParsingTests
    {
        /// <summary>
        /// Every Html is built with this base URL; the form test shows a relative action such as
        /// "Login.aspx?…" resolved against it into the same /pc/ folder.
        /// </summary>
        const string Url = "http://127.0.0.1/pc/Page.aspx";

        /// <summary>
        /// Each element carries an id so matches can be compared as id lists. Decoys are there to
        /// be left out: u2 is a UserName outside p.CurrentUser, lblUserName differs from
        /// lblUsername only in case, n1 sits in a hidden cell, and n3 has no href.
        /// </summary>
        const string Portal = @"<html><body>
<p class=""CurrentUser"">Welcome <span class=""UserName"" id=""u1"">jdoe</span></p><span class=""UserName"" id=""u2"">x</span>
<span id=""lblUserName"">Parent</span><span id=""lblUsername"">Student</span>
<form id=""f""><span class=""CurrentStudent"">Student:</span> <b id=""b"">-</b> <select id=""s1"" name=""ddl""></select><select id=""s2""></select></form>
<table class=""DataTable"" id=""t""><tr class=""TableHeader"" id=""h""><th id=""h1"">Course</th><td id=""h2"">x</td><th id=""h3"">Cycle 1</th></tr></table>
<table id=""ctl00_Contentplaceholder_lgnUserLogin""><tr><td><table id=""inner"">
<tr id=""r1""><td id=""c1"">1</td></tr><tr id=""r2""><td>2</td></tr><tr id=""r3""><td>3</td></tr><tr id=""r4""><td id=""c4"">Bad password</td></tr></table></td></tr></table>
<table id=""navTable""><tr><td class=""hidden""><a id=""n1"" href=""Grades/Grades.aspx"">G</a></td><td><a id=""n2"" href=""Attendance/Attendance.aspx"">A</a><a id=""n3"" name=""x"">no</a></td></tr></table>
<div class=""course_details"" id=""divAssignment""><table id=""o""><tr id=""o1""><td><table class=""tabular"" id=""i""><tr id=""i1""><td>a</td></tr></table></td></tr></table></div>
<div class=""calendar_container"" id=""cc""><table class=""calendar"" id=""cal""><tr><td><table class=""calendar""><tr><td id=""month"">August &amp; <b>x</b>2014</td></tr></table></td></tr></table></div>
</body></html>";

        /// <summary>
        /// Ids come out in the order Find returns them, so assertions check document order as well
        /// as membership; an empty result gives "".
        /// </summary>
        static string Ids(HtmlNodes nodes) => string.Join(" ", nodes.Select(n => n.Id));

        /// <summary>
        /// The "#h th, #h td" row expects h1 h2 h3, so a selector group yields document order
        /// rather than all th before all td. The "~" row returns both selects, not just the nearest
        /// sibling, and nth-child(4) picks r4, so c4 is the only cell matched.
        /// </summary>
        [Theory]
        [InlineData("p.CurrentUser span.UserName", "u1")]
        [InlineData("#lblUsername", "lblUsername")]
        [InlineData("span.CurrentStudent ~ select", "s1 s2")]
        [InlineData("#h th, #h td", "h1 h2 h3")]
        [InlineData("table[id^=ctl][id$=_lgnUserLogin]", "ctl00_Contentplaceholder_lgnUserLogin")]
        [InlineData("#ctl00_Contentplaceholder_lgnUserLogin tr > td > table tr:nth-child(4) > td", "c4")]
        [InlineData("#navTable td:not(.hidden) :link", "n2")]
        [InlineData("div.course_details#divAssignment > table", "o")]
        [InlineData("div#divAssignment table.tabular tr", "i1")]
        public void FindMatchesTheSelectorSubsetOnAPortalPage(string css, string ids)
        {
            Assert.Equal(ids, Ids(new Html(Url, Portal).Find(css)));
        }

        [Fact]
        public void FindFromANodeStaysInsideIt()
        {
            var page = new Html(Url, Portal);
            // The parsed tree keeps each tr directly under its table, as the markup has it, so the
            // leading "> tr" from #o reaches o1 but not the nested i1.
            Assert.Equal("o1", Ids(page.Find("#o").FirstItem().Find("> tr")));
            // The outer calendar table is the context's own ancestor, so only the nested one counts.
            HtmlNode container = page.Find("div.calendar_container")[0];
            Assert.Equal("month", Ids(container.Find("table.calendar table.calendar td")));
            // From #cal the context itself cannot stand for the first table.calendar, so only one
            // calendar table lies below it and nothing matches.
            Assert.Equal("", Ids(page.Find("#cal")[0].Find("table.calendar table.calendar td")));
            // ImmediateText takes only text nodes directly inside the td and decodes &amp;, so the
            // bold x is dropped: "August & " plus "2014".
            Assert.Equal("August & 2014", container.Find("table.calendar table.calendar td").ImmediateText());
            // An empty match yields empty text instead of throwing.
            Assert.Equal("", page.Find("#nothing").Text().FixWhiteSpace());
            // The adjacent-sibling "+" combinator is outside the supported subset and raises
            // FormatException rather than matching nothing.
            Assert.Throws<FormatException>(() => page.Find("a + b"));
        }

        /// <summary>
        /// Covers each input kind a browser treats differently: a checkbox checked without a value,
        /// checked and unchecked ones with values, a radio group, a select with and one without a
        /// selected option, a textarea holding an entity, a disabled input, a nameless input, two
        /// submits and a plain button.
        /// </summary>
        const string FormPage = @"<form action=""Login.aspx?x=1&amp;y=2"" method=""post"">
<input type=""hidden"" name=""__VIEWSTATE"" value=""v&amp;s""><input name=""txt"" value=""a b""><input type=""password"" name=""pw"">
<input type=""checkbox"" name=""on1"" checked><input type=""checkbox"" name=""yes"" value=""Y"" checked=""checked""><input type=""checkbox"" name=""off"" value=""N"">
<input type=""radio"" name=""r"" value=""1""><input type=""radio"" name=""r"" value=""2"" checked>
<select name=""sel""><option value=""1"">One</option><option value=""2"" selected=""selected"">Two</option></select>
<select name=""first""><option>First  one</option><option>Second</option></select>
<textarea name=""ta"">x &lt; y</textarea><input name=""dis"" value=""d"" disabled><input value=""nameless"">
<input type=""submit"" name=""btnLogOn"" value=""Log On""><input type=""submit"" name=""other"" value=""Other""><input type=""button"" name=""bt"" value=""B"">
</form>";

        /// <summary>
        /// Keys and values are joined unencoded, so decoded values like "v&amp;s" and "a b" show as
        /// they are; encoding is checked separately through UrlEncode.
        /// </summary>
        static string Posted(HtmlForm form) => string.Join("&", form.GetPostData().Select(p => p.Key + "=" + p.Value));

        [Fact]
        public void AFormSubmitsWhatABrowserWould()
        {
            var page = new Html(Url, FormPage);
            // FindForm returns the form that holds every listed name; a missing name or a null
            // list gives null, as the last two asserts show.
            HtmlForm form = page.Forms.FindForm(new[] { "txt", "pw", "btnLogOn" });
            Assert.Equal("http://127.0.0.1/pc/Login.aspx?x=1&y=2", form.Action);
            Assert.Equal("POST", form.Method);
            // Fields follow document order. Left out: the unchecked checkbox, radio 1, the
            // disabled and the nameless inputs, and every submit or button since none was clicked.
            // A checkbox without a value posts "on", the select without a selection posts its
            // first option's text with whitespace collapsed, and the empty password still posts
            // "pw=".
            Assert.Equal("__VIEWSTATE=v&s&txt=a b&pw=&on1=on&yes=Y&r=2&sel=2&first=First one&ta=x < y", Posted(form));

            form.SetElementValue("pw", "secret");
            form.SetElementValue("added", "1");
            form.ElementDoPostback("btnLogOn");
            // Existing fields keep their places with pw changed in place, and the clicked submit
            // appears at its document position. Names the markup never had follow in the order
            // they were added: "added", then the event target and an empty argument.
            Assert.Equal("__VIEWSTATE=v&s&txt=a b&pw=secret&on1=on&yes=Y&r=2&sel=2&first=First one&ta=x < y&btnLogOn=Log On&added=1&__EVENTTARGET=btnLogOn&__EVENTARGUMENT=", Posted(form));
            // UrlEncode turns the space in "Log On" into "+".
            Assert.Contains("btnLogOn=Log+On", form.UrlEncode());
            // The page's forms are built afresh: changing one left the page as it was.
            Assert.Null(page.Forms.AspNetForm().GetElement("added"));
            Assert.Null(page.Forms.FindForm(new[] { "txt", "missing" }));
            Assert.Null(page.Forms.FindForm(null));
        }

        /// <summary>
        /// Rows cover a plain __doPostBack call, one wrapped in setTimeout with backslash-escaped
        /// quotes, the same with its quotes entity-encoded, and an ordinary relative link that is
        /// no postback at all.
        /// </summary>
        [Theory]
        [InlineData("javascript:__doPostBack('ctl00$lnk','')", "ctl00$lnk", "")]
        [InlineData("javascript:setTimeout('__doPostBack(\\'ctl90$cal\\',\\'Click$2014/08/01\\')', 0)", "ctl90$cal", "Click$2014/08/01")]
        [InlineData("javascript:setTimeout(&amp;#39;__doPostBack(\\&amp;#39;ctl90$cal\\&amp;#39;,\\&amp;#39;1\\&amp;#39;)&amp;#39;, 0)", "ctl90$cal", "1")]
        [InlineData("Attendance/Attendance.aspx", null, null)]
        public void PostBackLinksAreRead(string href, string target, string argument)
        {
            // Only double quotes are escaped so the href fits its attribute. The form has
            // __EVENTTARGET but no __EVENTARGUMENT, which the postback has to add.
            var page = new Html(Url, "<form><input type=hidden name=__VIEWSTATE value=v><input type=hidden name=__EVENTTARGET>"
                + "<a href=\"" + href.Replace("\"", "&quot;") + "\">1</a></form>");
            HtmlForm form = page.Forms.AspNetForm();
            var postBack = new AspNetPostBack(form, page.Find("a").GetDecodedAttributeValue("href"));
            Assert.Equal(target != null, postBack.Script.IsDoPostBack);
            if (target != null)
            {
                // The postback's form fills the target and appends the argument, which was absent
                // from the page.
                Assert.Equal("__VIEWSTATE=v&__EVENTTARGET=" + target + "&__EVENTARGUMENT=" + argument, Posted(postBack.GetForm()));
                // GetForm leaves the page's form as it was, still with an empty target and no
                // argument.
                Assert.Equal("__VIEWSTATE=v&__EVENTTARGET=", Posted(form));
                // A hyperlink built from the link text and the same href yields the same post data
                // as the postback.
                Assert.Equal(Posted(postBack.GetForm()), Posted(new AspNetHyperlink(form, "1", page.Find("a").GetDecodedAttributeValue("href")).GetForm()));
            }
        }

        [Fact]
        public void ACheckboxPostBackSendsTheControlChecked()
        {
            var page = new Html(Url, @"<form><input type=""hidden"" name=""__VIEWSTATE"" value=""v""><input type=""checkbox"" name=""c$cb"" "
                + @"onclick=""javascript:setTimeout('__doPostBack(\'c$cb\',\'\')', 0)"" /></form>");
            HtmlForm form = page.Forms.AspNetForm();
            // An unchecked checkbox has a null Value, so nothing would be posted for it.
            Assert.Null(form.GetElement("c$cb").Value);
            // The control name and the value to send are given directly; the post data places
            // c$cb=on at the checkbox's own position, ahead of the event fields.
            var postBack = new AspNetPostBack(form, "c$cb", "on");
            Assert.True(postBack.Script.IsDoPostBack);
            Assert.Equal("__VIEWSTATE=v&c$cb=on&__EVENTTARGET=c$cb&__EVENTARGUMENT=", Posted(postBack.GetForm()));
        }

        [Fact]
        public void AnEncodedGradeBlockDecodesIntoThePage()
        {
            // Shaped as GradeSpeed sends it, and taken apart with the calls GradeSpeedAPI makes.
            string inner = "<div unselectable=\"on\" onselectstart=\"return false;\" style=\"-moz-user-select:none\"><table class=\"DataTable\"><tr class=\"DataRow\"><td>Algebra &#243;</td></tr></table></div>";
            // Padding is stripped, so the decoder must accept unpadded input.
            string b64 = Convert.ToBase64String(Encoding.ASCII.GetBytes(inner)).TrimEnd('=');
            var script = new StringBuilder("<noscript>Javascript is disabled.  Please enable Javascript to view the student data.</noscript>\r\n"
                + "<script type=\"text/javascript\">\r\n<!--\r\nvar m_pLocStrs = new Array();\r\nm_pLocStrs[0] = '';\r\n");
            // Splits the text into 12-character pieces, the last shorter, each appended as a
            // script string concatenation; any escaped "\/" reaches Base64DecodeJS still escaped.
            for (int i = 0; i < b64.Length; i += 12)
            {
                script.Append("m_pLocStrs[0] = m_pLocStrs[0] + '" + b64.Substring(i, Math.Min(12, b64.Length - i)).Replace("/", "\\/") + "';\r\n");
            }
            script.Append("document.write(Decode(m_pLocStrs[0], \"\"));\r\n-->\r\n</script>\r\n");
            var page = new Html(Url, "<p>before</p>" + script + "<p>after</p>");

            // The block is cut between the disabled-script notice and the script's closing text,
            // so it spans the whole script body.
            List<string> blocks = StringUtilities.GetStringsInBetween(page.RawHtml, "<noscript>Javascript is disabled.  Please enable Javascript to view the student data.</noscript>", "));\r\n-->\r\n</script>\r", false);
            Assert.Single(blocks);
            // The variable name lies between the first ";\r\n", which ends the array declaration,
            // and " = '';", giving "m_pLocStrs[0]".
            string name = StringUtilities.GetStringInBetween(0, blocks[0], ";\r\n", " = '';\r\n", true);
            Assert.Equal("m_pLocStrs[0]", name);
            // Collects each appended piece in source order and joins them back into one encoded
            // string.
            string pieces = string.Concat(StringUtilities.GetStringsInBetween(blocks[0], name + " = " + name + " + '", "';\r\n", true));
            string decoded = StringUtilities.Base64DecodeJS(pieces);
            Assert.Equal(inner, decoded);

            // Setting RawHtml replaces the script block with the decoded markup, so Find now sees
            // the table and decodes &#243; to ó.
            page.RawHtml = page.RawHtml.Replace(blocks[0], decoded);
            Assert.Equal("Algebra ó", page.Find("table.DataTable tr.DataRow td").Text());
        }
    }
}
