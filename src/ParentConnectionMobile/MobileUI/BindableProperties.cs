using System.Reflection;
using Xamarin.Forms;

namespace ParentConnectionMobile.MobileUI
{
    /// <summary>
    /// The static BindableProperty fields of one element type, found by name ignoring case, so
    /// markup can set attached properties such as Grid.Row.
    /// </summary>
    public class BindableProperties
    {
        ElementTypeInfo p_typeInfo;

        public BindableProperties(ElementTypeInfo typeInfo)
        {
            p_typeInfo = typeInfo;
        }

        public BindableProperty this[string name]
        {
            get
            {
                FieldInfo field = p_typeInfo.Type.GetField(name + "Property", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy | BindingFlags.IgnoreCase);
                return field != null ? field.GetValue(null) as BindableProperty : null;
            }
        }
    }
}
