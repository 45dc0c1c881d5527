/*
 * Lets enum members carry a display string. GetStringValue looks up the field named by the value
 * and returns the Name of its EnumStringAttribute, falling back to the member name when there is
 * none.
 */
using System;
using System.Reflection;

namespace Rendario.Applications.Common.Utils
{
    [AttributeUsage(AttributeTargets.Field, Inherited = false, AllowMultiple = false)]
    public sealed class EnumStringAttribute : Attribute
    {
        public EnumStringAttribute(String name)
        {
            Name = name;
        }

        public String Name { get; private set; }

        public static string GetStringValue(Enum enumValue)
        {
            // Expects a single defined member, because combined or undefined values have no field
            // of that name.
            FieldInfo fi = enumValue.GetType().GetField(enumValue.ToString());

            EnumStringAttribute[] attributes =
                (EnumStringAttribute[])fi.GetCustomAttributes(typeof(EnumStringAttribute), false);

            if (attributes != null && attributes.Length > 0)
            {
                return attributes[0].Name;
            }
            else
            {
                return enumValue.ToString();
            }
        }
    }
}
