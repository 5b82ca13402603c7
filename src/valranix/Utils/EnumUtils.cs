using System;
using System.ComponentModel;
using System.Reflection;

namespace valranix.Utils
{
    public static class EnumUtils
    {
        /// <summary>
        /// The text of the [Description] attribute of an enum value; the value's name when it has none.
        /// </summary>
        public static string GetDescription(Enum value)
        {
            if (value == null)
            {
                return null;
            }

            string name = value.ToString();
            FieldInfo field = value.GetType().GetField(name, BindingFlags.Public | BindingFlags.Static);

            if (field != null)
            {
                DescriptionAttribute attribute = field.GetCustomAttribute<DescriptionAttribute>(false);

                if (attribute != null)
                {
                    return attribute.Description;
                }
            }

            return name;
        }
    }
}
