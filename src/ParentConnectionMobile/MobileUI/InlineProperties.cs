/*
 * Parses an inline property string such as "color: red; text: 'Hi there'" into an ordered list of
 * name and value pairs, reading one character at a time. The scan tracks whether it is in the name
 * or the value, inside a quoted value, or after a backslash.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// Inline properties is a list of properties that are applied individually 
    /// to a single element.
    /// </summary>
    public class InlineProperties : List<InlineProperty>
    {
        public InlineProperties()
        {
        }

        /// <summary>
        /// Whitespace outside single quotes is dropped, so "a: b c" gives the value "bc". A colon
        /// switches from name to value, and later colons in the same pair are discarded. A
        /// semicolon ends a pair, and a backslash outside quotes makes the next character literal
        /// in the current part.
        /// </summary>
        public InlineProperties(string properties)
        {
            if (!String.IsNullOrEmpty(properties))
            {
                char[] chars = properties.ToCharArray();
                StringBuilder name = new StringBuilder();
                StringBuilder value = new StringBuilder();
                bool isName = true;
                bool isQuotedValue = false;
                bool isEscapeChar = false;
                foreach (char c in chars)
                {
                    if (isEscapeChar)
                    {
                        if (isName)
                        {
                            name.Append(c);
                        }
                        else
                        {
                            value.Append(c);
                        }
                        isEscapeChar = false;
                    }
                    else if (isQuotedValue)
                    {
                        switch (c)
                        {
                            // Inside quotes only the closing quote is special; whitespace,
                            // backslashes, colons and semicolons are kept as typed.
                            case '\'':
                                isQuotedValue = false;
                                break;
                            default:
                                value.Append(c);
                                break;
                        }
                    }
                    else
                    {
                        switch (c)
                        {
                            case '\\':
                                isEscapeChar = true;
                                break;
                            case '\'':
                                // A quote in the name part is dropped and does not start quoting.
                                if (!isName)
                                {
                                    isQuotedValue = true;
                                }
                                break;
                            case ':':
                                isName = false;
                                break;
                            case ';':
                                // Pairs with an empty name, such as those from ";;" or ": x;", are
                                // skipped; a name with no colon is kept with an empty value.
                                if (name.Length > 0)
                                {
                                    Add(name.ToString(), value.ToString());
                                }
                                isName = true;
                                name.Clear();
                                value.Clear();
                                break;
                            default:
                                if (Char.IsWhiteSpace(c))
                                {
                                    if (isQuotedValue)
                                    {
                                        value.Append(c);
                                    }
                                }
                                else
                                {
                                    if (isName)
                                    {
                                        name.Append(c);
                                    }
                                    else
                                    {
                                        value.Append(c);
                                    }
                                }
                                break;
                        }
                    }
                }
                // Flushes the last pair, so the string needs no trailing semicolon.
                if (name.Length > 0)
                {
                    Add(name.ToString(), value.ToString());
                }
                name.Clear();
                value.Clear();
            }
        }

        /// <summary>
        /// Duplicate names are appended, not merged; the new property is returned so the caller can
        /// adjust it.
        /// </summary>
        public InlineProperty Add(string name, string value)
        {
            var inlineProperty = new InlineProperty(name, value);
            base.Add(inlineProperty);
            return inlineProperty;
        }
    }

    /// <summary>
    /// Inline properties are contained in the InlineProperties collection
    /// </summary>
    public class InlineProperty
    {
        public string Name;
        public string Value;

        public InlineProperty()
        {
        }

        public InlineProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }
    }
}
