/*
 * Compiles a CSS selector string into chains of node predicates and uses them to pick nodes out of
 * an HtmlAgilityPack tree. The constructor parses the whole string with one shared cursor, p_pos,
 * and builds one Complex per comma group. Each compound becomes a single predicate that ANDs its
 * tests and rejects non-element nodes. Select tries every descendant of the context node against
 * each group. It starts from the group's last step and works leftwards, walking to parents or
 * earlier siblings as each combinator demands. Parse errors throw FormatException from the
 * constructor, so an instance exists only for a fully consumed selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;

namespace Galmeza.WebParsing
{
    /// <summary>
    /// Matches the CSS selector subset that the portal parsers pass: type, *, #id, .class,
    /// [a=v] [a^=v] [a$=v], :nth-child(n), :not(compound), :link, the descendant, "&gt;" and "~"
    /// combinators, comma groups and a leading "&gt;" relative to the context node. Matches are
    /// descendants of the context node, in document order; anything else is a FormatException.
    /// </summary>
    internal class CssSelector
    {
        // Steps[i] must match a node reached through Combinators[i] from the node that matched
        // Steps[i - 1]; Combinators[0] ties the first step to the context node.
        private class Complex
        {
            /// <summary>
            /// These are parallel lists of equal length, because ParseComplex adds one combinator
            /// before each step. For "div &gt; p.x", Steps holds [div, p.x] and Combinators holds
            /// [' ', '&gt;'].
            /// </summary>
            public List<Func<HtmlNode, bool>> Steps = new List<Func<HtmlNode, bool>>();
            public List<char> Combinators = new List<char>();
        }

        private readonly List<Complex> p_groups = new List<Complex>();
        private readonly string p_text;
        /// <summary>
        /// This is the read position in p_text, shared by all the parse methods. Each method
        /// consumes what it recognises, leaves p_pos just after it, and Error reports it.
        /// </summary>
        private int p_pos;

        public CssSelector(string selector)
        {
            // A null selector is parsed as empty, and an empty one fails in ParseCompound because
            // it has no test.
            p_text = selector ?? "";
            do
            {
                p_groups.Add(ParseComplex());
            }
            while (Eat(','));
            // ParseComplex stops at ')', which should only close a :not or :nth-child argument, so
            // a ')' left over at top level is rejected here.
            if (p_pos < p_text.Length)
            {
                throw Error();
            }
        }

        public HtmlNodes Select(HtmlNode context)
        {
            var result = new HtmlNodes();
            // Each descendant is tried once and added at most once, even when several groups match
            // it, so the result keeps document order and has no duplicates.
            foreach (HtmlNode node in context.Descendants())
            {
                if (p_groups.Any(g => Matches(node, g, g.Steps.Count - 1, context)))
                {
                    result.Add(node);
                }
            }
            return result;
        }

        /// <summary>
        /// Checks step i on node, then looks for a node matching step i - 1 through Combinators[i].
        /// Ancestor walks stop before the context node, so every step matches inside it. For "div
        /// p" with context body, a p is accepted by climbing from the p until a div is found.
        /// </summary>
        private static bool Matches(HtmlNode node, Complex c, int i, HtmlNode context)
        {
            if (!c.Steps[i](node))
            {
                return false;
            }
            switch (c.Combinators[i])
            {
                case '>':
                    // Only a leading '>' puts '>' at index 0, and then the node must be a direct
                    // child of the context.
                    if (i == 0)
                    {
                        return node.ParentNode == context;
                    }
                    return node.ParentNode != context && Matches(node.ParentNode, c, i - 1, context);
                // '~' never sits at index 0, because the first combinator is only '>' or ' ', so i
                // - 1 is valid here.
                case '~':
                    for (HtmlNode s = node.PreviousSibling; s != null; s = s.PreviousSibling)
                    {
                        if (Matches(s, c, i - 1, context))
                        {
                            return true;
                        }
                    }
                    return false;
                default:
                    // A first step reached by the descendant combinator holds for any node, since
                    // Select only passes descendants of the context.
                    if (i == 0)
                    {
                        return true;
                    }
                    for (HtmlNode a = node.ParentNode; a != null && a != context; a = a.ParentNode)
                    {
                        if (Matches(a, c, i - 1, context))
                        {
                            return true;
                        }
                    }
                    return false;
            }
        }

        private Complex ParseComplex()
        {
            var c = new Complex();
            // A leading '>' ties the first step to direct children of the context node.
            char combinator = Eat('>') ? '>' : ' ';
            SkipSpace();
            while (true)
            {
                c.Combinators.Add(combinator);
                c.Steps.Add(ParseCompound());
                int start = p_pos;
                SkipSpace();
                if (p_pos >= p_text.Length || p_text[p_pos] == ',' || p_text[p_pos] == ')')
                {
                    return c;
                }
                // White space around '>' and '~' is skipped. If neither follows, white space alone
                // means a descendant combinator, and any other character right after a compound,
                // such as '+', is an error.
                if (p_text[p_pos] == '>' || p_text[p_pos] == '~')
                {
                    combinator = p_text[p_pos++];
                    SkipSpace();
                }
                else if (p_pos > start)
                {
                    combinator = ' ';
                }
                else
                {
                    throw Error();
                }
            }
        }

        private Func<HtmlNode, bool> ParseCompound()
        {
            var tests = new List<Func<HtmlNode, bool>>();
            // '*' and a tag name are both optional; the tag name is lowercased before it is
            // compared with node names.
            bool any = p_pos < p_text.Length && p_text[p_pos] == '*';
            if (any)
            {
                p_pos++;
            }
            else if ( p_pos < p_text.Length && IsNameChar(p_text[p_pos]))
            {
                string tag = Name().ToLowerInvariant();
                tests.Add(n => n.Name == tag);
            }
            while (p_pos < p_text.Length)
            {
                char ch = p_text[p_pos];
                if (ch == '#' || ch == '.')
                {
                    p_pos++;
                    string name = Name();
                    if (ch == '#')
                    {
                        // A missing id reads as "", which never equals a Name() result, since
                        // Name() rejects empty names.
                        tests.Add(n => n.GetDecodedAttributeValue("id") == name);
                    }
                    else
                    {
                        tests.Add(n => n.HasCssClass(name));
                    }
                }
                else if (ch == '[')
                {
                    tests.Add(ParseAttribute());
                }
                else if (ch == ':')
                {
                    p_pos++;
                    tests.Add(ParsePseudo(Name().ToLowerInvariant()));
                }
                else
                {
                    break;
                }
            }
            if (tests.Count == 0 && !any)
            {
                throw Error();
            }
            // The element check makes even "*" skip text and comment nodes.
            return n => n.NodeType == HtmlNodeType.Element && tests.All(t => t(n));
        }

        private Func<HtmlNode, bool> ParseAttribute()
        {
            p_pos++;
            string name = Name();
            int end = p_text.IndexOf(']', p_pos);
            if (end < 0)
            {
                throw Error();
            }
            string rest = p_text.Substring(p_pos, end - p_pos).Trim();
            p_pos = end + 1;
            // Only '=', '^=' and '$=' are accepted, so '[a]' with no operator, '~=' or '*='
            // throws. For [href^="/x"], rest is ^="/x", op is ^= and value is /x once the quotes
            // are trimmed.
            string op = rest.StartsWith("=") ? "=" : rest.Length > 1 && rest[1] == '=' ? rest.Substring(0, 2) : null;
            if (op == null || (op != "=" && op != "^=" && op != "$="))
            {
                throw Error();
            }
            string value = rest.Substring(op.Length).Trim().Trim('"', '\'');
            return n =>
            {
                // A missing attribute reads as "", so [a=""] and [a^=""] also match nodes that
                // lack the attribute.
                string v = n.GetDecodedAttributeValue(name);
                return op == "=" ? v == value : op == "^=" ? v.StartsWith(value, StringComparison.Ordinal) : v.EndsWith(value, StringComparison.Ordinal);
            };
        }

        private Func<HtmlNode, bool> ParsePseudo(string pseudo)
        {
            if (pseudo == "link")
            {
                // :link takes no argument and matches a or area elements that carry an href.
                return n => (n.Name == "a" || n.Name == "area") && n.Attributes.Contains("href");
            }
            if (!Eat('('))
            {
                throw Error();
            }
            SkipSpace();
            Func<HtmlNode, bool> test;
            if (pseudo == "not")
            {
                // The argument is a single compound, not a chain, so :not(div p) fails at the
                // closing ')' check.
                Func<HtmlNode, bool> inner = ParseCompound();
                test = n => !inner(n);
            }
            else if (pseudo == "nth-child" && int.TryParse(Name(), out int index))
            {
                // The index counts from 1 over element siblings only, so text nodes between tags
                // do not shift it. Words such as odd, or forms such as 2n, fail TryParse and
                // throw, and an index of 0 or less never matches.
                test = n => n.ParentNode != null && n.ParentNode.ChildNodes.Where(s => s.NodeType == HtmlNodeType.Element).ToList().IndexOf(n) == index - 1;
            }
            else
            {
                throw Error();
            }
            if (!Eat(')'))
            {
                throw Error();
            }
            return test;
        }

        private static bool IsNameChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '-' || c == '_';
        }

        private string Name()
        {
            int start = p_pos;
            while (p_pos < p_text.Length && IsNameChar(p_text[p_pos]))
            {
                p_pos++;
            }
            // An empty name throws, which is how a bare '#', '.' or ':' is rejected.
            if (p_pos == start)
            {
                throw Error();
            }
            return p_text.Substring(start, p_pos - start);
        }

        private void SkipSpace()
        {
            while (p_pos < p_text.Length && char.IsWhiteSpace(p_text[p_pos]))
            {
                p_pos++;
            }
        }

        // Skips white space before the character when it is next.
        private bool Eat(char c)
        {
            SkipSpace();
            if (p_pos < p_text.Length && p_text[p_pos] == c)
            {
                p_pos++;
                return true;
            }
            return false;
        }

        private FormatException Error()
        {
            return new FormatException("Unsupported CSS selector at " + p_pos + ": " + p_text);
        }
    }
}
