/*
 * Turns an XML tree into Forms objects. Context.Types makes the instance for a tag; Build then
 * applies the node's attributes, builds its child elements recursively and places each one with
 * AddChild, and finally wires up href and onclick. Attribute text is converted by ConvertValue.
 * Names that are neither attached properties nor writable properties go to context.Properties. The
 * first Page built becomes context.Page; ids are registered in context.Elements; script children
 * are handed to context.Scripting in document order as the walk reaches them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// One object built from the server's XML: a Forms page, view or value with its properties,
    /// children, scripts and links.
    /// </summary>
    public class Element
    {
        /// <summary>
        /// Can be null when the type makes no instance; Build then returns null and the parent
        /// drops this node along with its subtree.
        /// </summary>
        public object Instance { get; private set; }
        public string Id { get; private set; }

        public Element(ElementTypeInfo typeInfo)
        {
            Instance = typeInfo.CreateInstance();
        }

        /// <summary>
        /// Wraps a value that already exists instead of creating a new one from typeInfo.
        /// </summary>
        public Element(ElementTypeInfo typeInfo, object value)
        {
            Instance = value;
        }

        /// <summary>
        /// Each call adds this element to context.Elements again, so calling it twice registers it
        /// twice.
        /// </summary>
        public void SetId(Context context, string id)
        {
            Id = id;
            context.Elements.Add(this);
        }

        /// <summary>
        /// Builds the element tree of node; a root page becomes the context's page. Unknown tags
        /// give null.
        /// </summary>
        public static Element CreateElement(Context context, XmlNode node)
        {
            Element element = Context.Types.CreateElement(node);
            // Only the first page becomes the context's page, and it is set before Build runs, so
            // context.Page is already available while that page's attributes and scripts are
            // processed.
            if (element != null && element.Instance is Page && context.Page == null)
            {
                context.Page = (Page)element.Instance;
            }
            return Build(context, element, node, true);
        }

        private static Element Build(Context context, Element element, XmlNode node, bool root)
        {
            if (element == null || element.Instance == null)
            {
                return null;
            }
            object instance = element.Instance;
            string href = null, hrefTarget = null, onClick = null;
            // Attributes apply in document order, and style expands into ordinary SetProperty
            // calls, so a later attribute overrides an earlier one with the same name.
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name.ToLower())
                {
                    case "id":
                        // An empty id is ignored and does not register the element.
                        if (!String.IsNullOrEmpty(attribute.Value))
                        {
                            element.SetId(context, attribute.Value);
                        }
                        break;
                    case "href":
                        href = attribute.Value;
                        break;
                    case "hreftarget":
                        hrefTarget = attribute.Value;
                        break;
                    case "onclick":
                        onClick = attribute.Value;
                        break;
                    case "style":
                        foreach (InlineProperty property in new InlineProperties(attribute.Value))
                        {
                            element.SetProperty(context, property.Name, property.Value);
                        }
                        break;
                    default:
                        element.SetProperty(context, attribute.Name, attribute.Value);
                        break;
                }
            }

            foreach (XmlNode childNode in node.ChildNodes)
            {
                // Text and comment nodes are skipped, so text written between tags is never used.
                if (childNode.NodeType != XmlNodeType.Element)
                {
                    continue;
                }
                if (childNode.Name.ToLower() == "script")
                {
                    // The script is loaded at its place in the walk, before any later sibling has
                    // been built.
                    context.Scripting.LoadScriptNode(childNode, null, null);
                    continue;
                }
                // A tag Types cannot make gives null, and that subtree is dropped without error.
                Element child = Build(context, Context.Types.CreateElement(childNode), childNode, false);
                if (child != null)
                {
                    AddChild(instance, child.Instance);
                }
            }

            if (href != null || onClick != null)
            {
                // The handler is attached only after the children are built. It captures instance,
                // href, hrefTarget and onClick from this node.
                Action click = () => context.Scripting.ProcessElementClick(context, href, hrefTarget, onClick, instance);
                // Button and MenuItem are checked first so that they use their Clicked events;
                // Button is also a View and would otherwise get a tap recognizer. Any other kind
                // of instance gets no click handler at all.
                if (instance is Button)
                {
                    ((Button)instance).Clicked += (s, e) => click();
                }
                else if (instance is MenuItem)
                {
                    ((MenuItem)instance).Clicked += (s, e) => click();
                }
                else if (instance is GestureElement || instance is View)
                {
                    TapGestureRecognizer tap = new TapGestureRecognizer();
                    tap.Tapped += (s, e) => click();
                    (instance is View ? ((View)instance).GestureRecognizers : ((GestureElement)instance).GestureRecognizers).Add(tap);
                }
            }

            // Because of the recursion, children receive their context before their parent. The
            // root is left out here, and the returned task is not awaited.
            if (instance is IReceivesContext && !root)
            {
                ((IReceivesContext)instance).SetContextAsync(context);
            }
            return element;
        }

        /// <summary>
        /// An attribute: an attached Type.Prop, a property of the instance, or a page or bar
        /// property of the context; other names are ignored.
        /// </summary>
        private void SetProperty(Context context, string name, string value)
        {
            // LastIndexOf splits "Grid.Row" into the owner "Grid" and the property "Row". dot > 0
            // rules out a name that starts with a dot. For example, "Grid.Row"="1" finds
            // Grid.RowProperty, and ConvertValue("1", typeof(int)) gives 1.
            int dot = name.LastIndexOf('.');
            if (dot > 0 && Instance is BindableObject)
            {
                ElementTypeInfo ownerType = Context.Types[name.Substring(0, dot)];
                BindableProperty attached = ownerType != null ? ownerType.BindableProperties[name.Substring(dot + 1)] : null;
                if (attached != null)
                {
                    ((BindableObject)Instance).SetValue(attached, ConvertValue(value, attached.ReturnType, null));
                    return;
                }
            }
            // A name with no attached match falls through to this point. A property that is
            // missing or read-only goes on to context.Properties.
            PropertyInfo propertyInfo = ElementTypeInfo.GetPropertyInfo(Instance.GetType(), name);
            if (propertyInfo != null && propertyInfo.CanWrite)
            {
                propertyInfo.SetValue(Instance, ConvertValue(value, propertyInfo.PropertyType, propertyInfo));
                return;
            }
            context.Properties.SetProperty(this, name, value);
        }

        /// <summary>
        /// Converts attribute text through the property's or type's Forms type converter, enum
        /// parsing, or plain invariant parsing.
        /// </summary>
        public static object ConvertValue(string value, Type type, MemberInfo member)
        {
            // Strings and object-typed targets take the raw attribute text as it is.
            if (type == typeof(string) || type == typeof(object))
            {
                return value;
            }
            // For a Nullable<T>, an empty value gives null; otherwise the text is converted as T,
            // so "5" for int? gives 5.
            Type underlying = Nullable.GetUnderlyingType(type);
            if (underlying != null)
            {
                if (String.IsNullOrEmpty(value))
                {
                    return null;
                }
                type = underlying;
            }
            // A converter on the member wins over one on the type. Type.GetType is passed true, so
            // a converter name that cannot be resolved throws instead of returning null.
            TypeConverterAttribute converter = (member != null ? member.GetCustomAttribute<TypeConverterAttribute>() : null) ?? type.GetCustomAttribute<TypeConverterAttribute>();
            if (converter != null)
            {
                TypeConverter typeConverter = (TypeConverter)Activator.CreateInstance(Type.GetType(converter.ConverterTypeName, true));
                return typeConverter.ConvertFromInvariantString(value);
            }
            if (type.IsEnum)
            {
                // Enum parsing ignores case, so "center" becomes TextAlignment.Center. An unknown
                // name throws ArgumentException.
                return Enum.Parse(type, value, true);
            }
            // Invariant culture means "1.5" parses the same way whatever the device's culture is.
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Puts a child where its parent keeps children: toolbar items, spans, Children or
        /// Content.
        /// </summary>
        private static void AddChild(object parent, object child)
        {
            // Toolbar items and spans are tested before the generic Children and Content paths,
            // because neither would accept them.
            if (parent is Page && child is ToolbarItem)
            {
                ((Page)parent).ToolbarItems.Add((ToolbarItem)child);
            }
            else if (child is Span && (parent is Label || parent is FormattedString))
            {
                FormattedString formatted = parent as FormattedString;
                if (formatted == null)
                {
                    Label label = (Label)parent;
                    // The first span gives the label a FormattedString; later spans are added to
                    // that same one.
                    formatted = label.FormattedText ?? (label.FormattedText = new FormattedString());
                }
                formatted.Spans.Add((Span)child);
            }
            else
            {
                object children = GetPropertyValue(parent, "Children");
                // The search is for an ICollection<T> whose T accepts the child; a layout's
                // Children, for example, takes Views. If nothing matches, the Content path below
                // is tried next.
                foreach (Type type in children != null ? children.GetType().GetInterfaces() : new Type[0])
                {
                    if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ICollection<>) && type.GetGenericArguments()[0].IsInstanceOfType(child))
                    {
                        type.GetMethod("Add").Invoke(children, new[] { child });
                        return;
                    }
                }
                PropertyInfo content = FindProperty(parent.GetType(), "Content");
                // A child that fits neither Children nor Content is dropped without notice.
                if (content != null && content.CanWrite && content.PropertyType.IsInstanceOfType(child))
                {
                    content.SetValue(parent, child);
                }
            }
        }

        private static object GetPropertyValue(object instance, string name)
        {
            PropertyInfo property = FindProperty(instance.GetType(), name);
            return property != null ? property.GetValue(instance) : null;
        }

        /// <summary>
        /// The public property of that name declared nearest the type, so one hidden with "new"
        /// wins.
        /// </summary>
        private static PropertyInfo FindProperty(Type type, string name)
        {
            // Only declared properties are looked at, walking up one base type at a time. A single
            // GetProperty over the whole hierarchy can find both a property and the one hiding it,
            // and throw AmbiguousMatchException.
            for (; type != null; type = type.BaseType)
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (property != null)
                {
                    return property;
                }
            }
            return null;
        }
    }
}
