/*
 * Builds a registry of element types that can be created by name from XML, plus a lookup list of
 * created elements. ElementTypes scans the loaded assemblies once, when it is constructed. It
 * registers a fixed set of value types and string as system types, along with each class in
 * matching assemblies that derives from one of three Xamarin.Forms roots and has a public
 * parameterless constructor, keyed by lowercased short name. CreateElement maps an XmlNode's name
 * to an ElementTypeInfo and parses the node text for system types. ElementTypeInfo holds
 * reflection data for one type and handles text conversion, instantiation and property lookup,
 * while Elements indexes built elements by position and by case-insensitive id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Serialization;

using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// Carries a changed value with its before and after states; the constructor only stores the
    /// three arguments, so any of them may be null or equal.
    /// </summary>
    public class ChangeEventArgs
    {
        public object Value
        {
            get;
            set;
        }

        public object OldValue
        {
            get;
            set;
        }

        public object NewValue
        {
            get;
            set;
        }

        public ChangeEventArgs(object value, object oldValue, object newValue)
        {
            Value = value;
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    /// <summary>
    /// Collection of Element objects
    /// </summary>
    public class Elements
    {
        /// <summary>
        /// Elements in insertion order; the indexes stored in p_ids point into this list.
        /// </summary>
        List<Element> p_items;
        /// <summary>
        /// Maps a normalized id (lowercased, with null or empty mapped to "") to the index of the
        /// first element added with that id.
        /// </summary>
        Hashtable p_ids;

        public Elements()
        {
            p_ids = new Hashtable();
            p_items = new List<Element>();
        }

        public Element this[int index]
        {
            get
            {
                return p_items[index];
            }
        }

        /// <summary>
        /// Returns null rather than throwing when no element has the id; lookup ignores case, so
        /// "Header" and "header" find the same element.
        /// </summary>
        public Element this[string id]
        {
            get
            {
                int index = IndexOf(id);
                if (index > -1)
                {
                    return p_items[index];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Lowercases with the current culture; null and empty both become "", so all elements
        /// without an id share one key.
        /// </summary>
        private string NormalizeId(string id)
        {
            return (!String.IsNullOrEmpty(id)) ? id.ToLower() : "";
        }

        public int IndexOf(string id)
        {
            object o = p_ids[NormalizeId(id)];
            if (o != null)
            {
                return (int)o;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Appends every element, but only the first element for each id goes into the map.
        /// Example: adding ids "A", "a", "B" stores items at 0, 1, 2 and the map {a:0, b:2}.
        /// </summary>
        public void Add(Element element)
        {
            p_items.Add(element);
            var index = p_items.Count - 1;
            var id = NormalizeId(element.Id);
            // A later element with the same id (ignoring case), or a later one with no id, keeps
            // its place in p_items; the id still finds the first.
            if (!p_ids.ContainsKey(id))
            {
                p_ids.Add(id, index);
            }
        }
    }

    /// <summary>
    /// Reflection data for one registerable type: its names, assembly, whether it is a system type,
    /// and a cached public parameterless constructor.
    /// </summary>
    public class ElementTypeInfo
    {
        string p_shortName;
        string p_fullName;
        Type p_type;
        Assembly p_assembly;
        bool p_isSystemType;
        ConstructorInfo p_defaultConstructor;

        BindableProperties p_bindableProperties;

        public string ShortName
        {
            get
            {
                return p_shortName;
            }
        }

        public string FullName
        {
            get
            {
                return p_fullName;
            }
        }

        public Type Type
        {
            get
            {
                return p_type;
            }
        }

        public Assembly Assembly
        {
            get
            {
                return p_assembly;
            }
        }

        public bool IsSystemType
        {
            get
            {
                return p_isSystemType;
            }
        }

        /// <summary>
        /// Converts text to this type. Strings pass through Convert.ChangeType. For
        /// Nullable&lt;T&gt;, null or empty text succeeds with a null result; other text is parsed
        /// as T. Every other type needs a public static TryParse(string, out T), found by
        /// reflection. Example: for int, "42" invokes int.TryParse and yields a boxed 42 and true,
        /// while "4x" yields 0 and false.
        /// </summary>
        public bool TryParse(string stringValue, out object convertedValue)
        {
            Type convertType = p_type;
            if (convertType == typeof(string))
            {
                convertedValue = Convert.ChangeType(stringValue, convertType);
                return true;
            }

            if (convertType.IsGenericType && convertType.GetGenericTypeDefinition() == typeof(Nullable<>))
            {
                if (String.IsNullOrEmpty(stringValue))
                {
                    convertedValue = GetDefaultValue();
                    return true;
                }

                convertType = new System.ComponentModel.NullableConverter(convertType).UnderlyingType;
            }

            // The out parameter is matched by its by-ref type; a plain convertType here would not
            // match the TryParse signature.
            Type[] types = { typeof(string), convertType.MakeByRefType() };
            var methodInfo = convertType.GetMethod("TryParse", types);
            if (methodInfo == null)
            {
                convertedValue = GetDefaultValue();
                return false;
            }

            // Reflection writes the out value back into param[1], which is why it is read only
            // after Invoke.
            object[] param = { stringValue, null };
            if ((bool)methodInfo.Invoke(null, param))
            {
                convertedValue = param[1];
                return true;
            }
            else
            {
                convertedValue = GetDefaultValue();
                return false;
            }
        }

        /// <summary>
        /// Value types give their boxed zero value, e.g. 0 for int or false for bool; for
        /// Nullable&lt;T&gt;, Activator returns null; reference types give null.
        /// </summary>
        public object GetDefaultValue()
        {
            if (p_type.IsValueType)
            {
                return Activator.CreateInstance(p_type);
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Creates a new instance of an object from the given type (if it exists).
        /// </summary>
        /// <returns>The new instance of the object, or null if it could not be created</returns>
        public object CreateInstance()
        {
            try
            {
                // The cached constructor is preferred, and the assembly lookup by full name is the
                // fallback when there is none; any exception on either path yields null.
                if (p_defaultConstructor != null)
                {
                    return p_defaultConstructor.Invoke(null);
                }
                else
                {
                    return p_assembly.CreateInstance(p_fullName);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Built on first access and reused afterwards, with this type info passed to the
        /// BindableProperties constructor.
        /// </summary>
        public BindableProperties BindableProperties
        {
            get
            {
                if (p_bindableProperties == null)
                {
                    p_bindableProperties = new BindableProperties(this);
                }
                return p_bindableProperties;
            }
        }

        /// <summary>
        /// True when a value of this type can be assigned to a variable of the given type, e.g. a
        /// Label type info passes IsType(typeof(View)).
        /// </summary>
        public bool IsType(Type type)
        {
            if (type.IsAssignableFrom(p_type))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Retrieves the PropertyInfo object for the given property in our class
        /// </summary>
        public PropertyInfo GetPropertyInfo(string propertyName)
        {
            return GetPropertyInfo(Type, propertyName);
        }

        /// <summary>
        /// Retrieves the PropertyInfo object for the given property in the given type
        /// </summary>
        public static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            // Only the part after the last dot is used, so "Grid.Row" looks up "Row"; null or
            // empty becomes "", which normally matches no property.
            if (!String.IsNullOrEmpty(propertyName))
            {
                int offset = propertyName.LastIndexOf(".", StringComparison.Ordinal);
                if (offset > -1)
                {
                    propertyName = propertyName.Substring(offset + 1);
                }
            }
            else
            {
                propertyName = "";
            }

            // Any reflection exception is swallowed and null is returned.
            try
            {
                // Public and non-public instance properties are both searched, and inherited ones
                // are included, so a hiding property and the base property it hides can both
                // match.
                PropertyInfo[] properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                List<PropertyInfo> propertiesWithName = new List<PropertyInfo>();

                // Get all properties on the type with the given name
                foreach (PropertyInfo property in properties)
                {
                    if (String.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        propertiesWithName.Add(property);
                    }
                }

                if (propertiesWithName.Count == 1)
                {
                    return propertiesWithName[0];
                }
                else if (propertiesWithName.Count > 1)
                {
                    // Multiple properties found, try to find with matching case
                    foreach (PropertyInfo property in propertiesWithName)
                    {
                        // A match declared directly on the given type with exact case wins;
                        // failing that, the first case-insensitive match is returned.
                        if (property.DeclaringType == type)
                        {
                            if (String.Equals(property.Name, propertyName, StringComparison.Ordinal))
                            {
                                return property;
                            }
                        }
                    }
                    return propertiesWithName[0];
                }
                else
                {
                    return null;
                }
            }
            catch
            {
            }
            return null;
        }

        //-----------------------------------------------
        // Constructors
        //-----------------------------------------------

        public ElementTypeInfo(
            Type classType
        )
        {
            bool isSystemType = DetectSystemType(classType);
            Init(
                classType,
                Assembly.GetAssembly(classType),
                GetDefaultConstructor(classType, isSystemType),
                isSystemType
            );
        }

        private bool DetectSystemType(Type type)
        {
            return false;
        }

        public ElementTypeInfo(
            Type classType,
            bool isSystemType
        )
        {
            Init(
                classType,
                Assembly.GetAssembly(classType),
                GetDefaultConstructor(classType, isSystemType),
                isSystemType
            );
        }

        public ElementTypeInfo(
            Type classType,
            Assembly assembly,
            bool isSystemType
        )
        {
            Init(
                classType,
                assembly,
                GetDefaultConstructor(classType, isSystemType),
                isSystemType
            );
        }

        public ElementTypeInfo(
            Type classType,
            Assembly assembly,
            ConstructorInfo defaultConstructor,
            bool isSystemType
        )
        {
            Init(classType, assembly, defaultConstructor, isSystemType);
        }

        /// <summary>
        /// All constructors end here; names come from the Type, while the assembly and constructor
        /// are taken as given by the caller.
        /// </summary>
        private void Init(
            Type type,
            Assembly assembly,
            ConstructorInfo defaultConstructor,
            bool isSystemType
        )
        {
            p_isSystemType = isSystemType;
            p_defaultConstructor = defaultConstructor;
            p_shortName = type.Name;
            p_fullName = type.FullName;
            p_type = type;
            p_assembly = assembly;
        }

        /// <summary>
        /// System types never get a constructor. Otherwise the first public constructor with no
        /// parameters is returned, or null when there is none; ElementTypes.Add uses that null to
        /// reject the type.
        /// </summary>
        public static ConstructorInfo GetDefaultConstructor(Type classType, bool isSystemType)
        {
            if (isSystemType)
            {
                return null;
            }
            var constructors = classType.GetConstructors();
            foreach (var constructor in constructors)
            {
                if (constructor.IsPublic && constructor.GetParameters().Length == 0)
                {
                    return constructor;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Registry of creatable types: p_classes holds them in registration order, and p_names maps
    /// each lowercased short name to its index there.
    /// </summary>
    public class ElementTypes
    {
        List<ElementTypeInfo> p_classes;
        Hashtable p_names;

        public ElementTypes()
        {
            p_classes = new List<ElementTypeInfo>();
            p_names = new Hashtable();
            //-----------------------------------------------
            // Load recognized types
            //-----------------------------------------------
            // Root classes
            List<Type> rootTypes = new List<Type> {
                    typeof(Xamarin.Forms.BindableObject),
                    typeof(Xamarin.Forms.Span),
                    typeof(Xamarin.Forms.FormattedString)
                };

            // Recognized namespaces
            List<string> namespaces = new List<string> {
                    "Xamarin.Forms",
                    "XLabs.Forms.Controls",
                    "ParentConnectionMobile",
                    "ParentConnectionMobileiOS",
                    "quararel",
                    "ParentConnectionMobileAndroid"
                };

            // Only assemblies already loaded into the current AppDomain when this runs are
            // scanned; assemblies loaded later are not registered.
            var assemblies = AppDomain
                .CurrentDomain
                .GetAssemblies();
            foreach (Assembly assembly in assemblies)
            {
                string assemblyName = assembly.GetName().Name;
                // System types are registered only when an assembly named exactly "System" is
                // loaded, and they are recorded against that assembly.
                if (assemblyName == "System")
                {
                    // Explicit support for System data types, which have no constructors
                    Add(typeof(bool), assembly, true);
                    Add(typeof(byte), assembly, true);
                    Add(typeof(char), assembly, true);
                    Add(typeof(DateTime), assembly, true);
                    Add(typeof(TimeSpan), assembly, true);
                    Add(typeof(decimal), assembly, true);
                    Add(typeof(double), assembly, true);
                    Add(typeof(short), assembly, true);
                    Add(typeof(int), assembly, true);
                    Add(typeof(long), assembly, true);
                    Add(typeof(Guid), assembly, true);
                    Add(typeof(float), assembly, true);
                    Add(typeof(string), assembly, true);
                    Add(typeof(UInt16), assembly, true);
                    Add(typeof(UInt32), assembly, true);
                    Add(typeof(UInt64), assembly, true);
                }
                else if (AssemblyMatch(assemblyName, namespaces))
                {
                    var types = assembly.GetTypes();
                    foreach (var type in types)
                    {
                        if (type.IsClass)
                        {
                            foreach (var rootType in rootTypes)
                            {
                                // A class that derives from more than one root is offered to Add
                                // once per root; Add's name check keeps a single entry.
                                if (rootType.IsAssignableFrom(type))
                                {
                                    Add(type, assembly, false);
                                }
                            }
                        }
                    }
                }
            }
            //-----------------------------------------------
        }

        /// <summary>
        /// An assembly matches when its name equals a listed namespace, ignoring case, or starts
        /// with that namespace plus a dot, case-sensitively; e.g. "Xamarin.Forms.Core" matches
        /// "Xamarin.Forms" but "Xamarin.FormsX" does not.
        /// </summary>
        private bool AssemblyMatch(string assemblyName, IEnumerable<string> namespaces)
        {
            foreach (string ns in namespaces)
            {
                if (String.Equals(ns, assemblyName, StringComparison.OrdinalIgnoreCase) ||
                    assemblyName.StartsWith(ns + "."))
                {
                    return true;
                }
            }
            return false;
        }

        public int Count
        {
            get
            {
                return p_classes.Count;
            }
        }

        /// <summary>
        /// Creates a new Element from an XmlNode
        /// </summary>
        /// <param name="node">The XmlNode to create the new object from</param>
        /// <returns>The new object, or null if one could not be created</returns>
        public Element CreateElement(XmlNode node)
        {
            // Node names are looked up ignoring case, so <label> and <Label> resolve to the same
            // type.
            var typeInfo = this[node.Name];
            if (typeInfo != null)
            {
                if (typeInfo.IsSystemType)
                {
                    object convertedValue;
                    // System types take their value from the node's inner text; text that does not
                    // parse yields null instead of an Element.
                    if (typeInfo.TryParse(node.InnerText, out convertedValue))
                    {
                        return new Element(typeInfo, convertedValue);
                    }
                    return null;
                }
                else
                {
                    return new Element(typeInfo);
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves the ElementClass with the given index
        /// </summary>
        /// <returns>The ElementTypeInfo with the given index</returns>
        public ElementTypeInfo this[int index]
        {
            get
            {
                return p_classes[index];
            }
        }

        /// <summary>
        /// Retrieves the ElementClass with the given class name
        /// </summary>
        /// <returns>The ElementTypeInfo with the given name</returns>
        public ElementTypeInfo this[string name]
        {
            get
            {
                var index = IndexOf(name);
                if (index > -1)
                {
                    return p_classes[index];
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Retrieves the index of the ElementTypeInfo with the given class name
        /// </summary>
        /// <param name="name">The name of the class</param>
        /// <returns>The index of the class in the ElementTypeInfo array</returns>
        public int IndexOf(string name)
        {
            // The name must not be null; keys were stored lowercased, so the lookup ignores case.
            object o = p_names[name.ToLower()];
            if (o != null)
            {
                return (int)o;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Skips types that are neither system types nor have a public parameterless constructor.
        /// When two types share a short name, such as the same class name in two namespaces, the
        /// first one added keeps the name and later ones are dropped.
        /// </summary>
        private void Add(Type classType, Assembly assembly, bool isSystemType)
        {
            var name = classType.Name.ToLower();
            var constructor = ElementTypeInfo.GetDefaultConstructor(classType, isSystemType);
            if (isSystemType || constructor != null)
            {
                if (!p_names.Contains(name))
                {
                    var classInfo = new ElementTypeInfo(classType, assembly, constructor, isSystemType);
                    p_classes.Add(classInfo);
                    var index = p_classes.Count - 1;
                    p_names.Add(name, index);
                }
            }
        }
    }
}
