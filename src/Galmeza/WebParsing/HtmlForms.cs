using System;
using System.Collections.Generic;
using System.Linq;
using Galmeza.WebAPIClient.Utilities;
using HtmlAgilityPack;

namespace Galmeza.WebParsing
{
    public class HtmlForms : List<HtmlForm>
    {
        internal HtmlForms(Html page)
        {
            foreach (HtmlNode node in page.Document.DocumentNode.Descendants("form"))
            {
                Add(new HtmlForm(page.Url, node));
            }
        }

        /// <summary>
        /// The first form that has controls with all these names, else null.
        /// </summary>
        public HtmlForm FindForm(string[] requiredFieldNames)
        {
            if (requiredFieldNames == null)
            {
                return null;
            }
            return Find(f => requiredFieldNames.All(name => f.GetElement(name) != null));
        }

        /// <summary>
        /// The WebForms form (the one holding __VIEWSTATE), else the first form, else null.
        /// </summary>
        public HtmlForm AspNetForm()
        {
            return Find(f => f.GetElement("__VIEWSTATE") != null) ?? (Count > 0 ? this[0] : null);
        }
    }

    /// <summary>
    /// A snapshot of a form's controls and the values that submitting it would send.
    /// </summary>
    public class HtmlForm
    {
        private List<HtmlInput> p_inputs = new List<HtmlInput>();

        internal HtmlForm(string pageUrl, HtmlNode formNode)
        {
            Action = UrlUtilities.GetRelativeUrl(pageUrl, formNode.GetDecodedAttributeValue("action"));
            Method = formNode.GetDecodedAttributeValue("method").Trim().ToUpperInvariant();
            if (Method == "")
            {
                Method = "GET";
            }
            foreach (HtmlNode node in formNode.Descendants())
            {
                HtmlInput input = HtmlInput.FromNode(node);
                if (input != null)
                {
                    p_inputs.Add(input);
                }
            }
        }

        internal HtmlForm(string action, string method, IEnumerable<HtmlInput> inputs)
        {
            Action = action;
            Method = method;
            p_inputs.AddRange(inputs.Select(i => i.Copy()));
        }

        /// <summary>
        /// Absolute; an empty action attribute gives the page URL.
        /// </summary>
        public string Action { get; private set; }

        public string Method { get; private set; }

        public List<HtmlInput> InputElements
        {
            get { return p_inputs; }
        }

        internal HtmlForm Copy()
        {
            return new HtmlForm(Action, Method, p_inputs);
        }

        public HtmlInput GetElement(string name)
        {
            return p_inputs.Find(i => i.Name == name);
        }

        /// <summary>
        /// Sets the first control of that name (others of the name, such as radio buttons, are
        /// then not sent) or adds a hidden field when there is none. A blank name is ignored.
        /// </summary>
        public void SetElementValue(string name, string value)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            bool found = false;
            foreach (HtmlInput input in p_inputs.Where(i => i.Name == name))
            {
                input.Value = found ? null : value;
                found = true;
            }
            if (!found)
            {
                p_inputs.Add(new HtmlInput(name, value, ""));
            }
        }

        /// <summary>
        /// Posts back as the control would: __EVENTTARGET names it, and a submit button is also
        /// sent as clicked.
        /// </summary>
        public void ElementDoPostback(string name)
        {
            GetElement(name)?.Click();
            SetElementValue("__EVENTTARGET", name);
            SetElementValue("__EVENTARGUMENT", "");
        }
    }

    public class HtmlInput
    {
        // The value a submit button sends when clicked; null for other controls.
        private string p_clickValue;

        internal HtmlInput(string name, string value, string script)
        {
            Name = name;
            Value = value;
            Script = script;
        }

        public string Name { get; private set; }

        /// <summary>
        /// What a submission sends for the control; null when it sends nothing.
        /// </summary>
        public string Value { get; set; }

        /// <summary>
        /// The onclick script.
        /// </summary>
        public string Script { get; private set; }

        internal HtmlInput Copy()
        {
            return new HtmlInput(Name, Value, Script) { p_clickValue = p_clickValue };
        }

        internal void Click()
        {
            if (p_clickValue != null)
            {
                Value = p_clickValue;
            }
        }

        /// <summary>
        /// Follows a browser: nameless and disabled controls are left out; unchecked boxes and
        /// buttons send nothing; a checked box sends its value or "on"; a select sends its last
        /// selected option, else its first.
        /// </summary>
        internal static HtmlInput FromNode(HtmlNode node)
        {
            string name = node.GetDecodedAttributeValue("name");
            if (name == "" || node.Attributes.Contains("disabled"))
            {
                return null;
            }
            string value = node.GetDecodedAttributeValue("value");
            string clickValue = null;
            switch (node.Name)
            {
                case "select":
                    var options = node.Descendants("option").ToList();
                    HtmlNode option = options.LastOrDefault(o => o.Attributes.Contains("selected")) ?? options.FirstOrDefault();
                    value = option == null ? null : option.Attributes.Contains("value") ? option.GetDecodedAttributeValue("value") : option.DecodedInnerText().FixWhiteSpace();
                    break;
                case "textarea":
                    value = node.DecodedInnerText();
                    break;
                case "button":
                case "input":
                    string type = node.GetDecodedAttributeValue("type").ToLowerInvariant();
                    if (type == "checkbox" || type == "radio")
                    {
                        value = !node.Attributes.Contains("checked") ? null : node.Attributes.Contains("value") ? value : "on";
                    }
                    else if (node.Name == "button" || type == "submit" || type == "image" || type == "reset" || type == "button")
                    {
                        // Sent only when clicked, and only a submit button can be.
                        if (type == "submit" || (node.Name == "button" && type == ""))
                        {
                            clickValue = value;
                        }
                        value = null;
                    }
                    break;
                default:
                    return null;
            }
            return new HtmlInput(name, value, node.GetDecodedAttributeValue("onclick")) { p_clickValue = clickValue };
        }
    }
}
