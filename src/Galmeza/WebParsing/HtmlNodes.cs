using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace Galmeza.WebParsing
{
    public class HtmlNodes : List<HtmlNode>
    {
        /// <summary>
        /// The decoded text of all the nodes, "" when there are none.
        /// </summary>
        public string Text()
        {
            return string.Concat(this.Select(n => n.DecodedInnerText()));
        }

        /// <summary>
        /// The decoded text of the nodes' own text children, "" when there are none.
        /// </summary>
        public string ImmediateText()
        {
            return string.Concat(this.Select(n => n.InnerTextImmediate()));
        }

        public HtmlNode FirstItem()
        {
            return Count > 0 ? this[0] : null;
        }

        /// <summary>
        /// The attribute of the first node, "" when there is none.
        /// </summary>
        public string GetDecodedAttributeValue(string name)
        {
            return Count > 0 ? this[0].GetDecodedAttributeValue(name) : "";
        }
    }

    public static class HtmlNodeExtensions
    {
        /// <summary>
        /// The descendants that match the CSS selector, in document order.
        /// </summary>
        public static HtmlNodes Find(this HtmlNode node, string css)
        {
            return new CssSelector(css).Select(node);
        }

        public static HtmlNodes Find(this HtmlDocument document, string css)
        {
            return document.DocumentNode.Find(css);
        }

        public static string DecodedInnerText(this HtmlNode node)
        {
            return HtmlEntity.DeEntitize(node.InnerText);
        }

        public static string InnerTextImmediate(this HtmlNode node)
        {
            return HtmlEntity.DeEntitize(node.GetDirectInnerText());
        }

        /// <summary>
        /// "" when the attribute is missing.
        /// </summary>
        public static string GetDecodedAttributeValue(this HtmlNode node, string name)
        {
            return HtmlEntity.DeEntitize(node.GetAttributeValue(name, ""));
        }

        public static bool HasCssClass(this HtmlNode node, params string[] classNames)
        {
            return node.GetMatchingCssClassName(classNames) != "";
        }

        /// <summary>
        /// The first of the class names that the node has, "" when it has none of them.
        /// </summary>
        public static string GetMatchingCssClassName(this HtmlNode node, params string[] classNames)
        {
            string[] classes = node.GetAttributeValue("class", "").Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return classNames.FirstOrDefault(c => classes.Contains(c)) ?? "";
        }
    }
}
