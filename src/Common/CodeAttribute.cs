using System;
using System.Reflection;

namespace Renmera.Common
{
    /// <summary>
    /// The code that stands for an enum member in the database.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class CodeAttribute : Attribute
    {
        public string Value { get; private set; }

        public CodeAttribute(string value)
        {
            Value = value;
        }
    }

    public static class EnumExtensions
    {
        /// <summary>
        /// Returns the attribute T set on the member of the enum value, or null when it has none.
        /// </summary>
        public static T GetAttributeValue<T>(this Enum value) where T : Attribute
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            return field == null ? null : field.GetCustomAttribute<T>();
        }
    }
}
