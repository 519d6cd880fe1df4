using System;
using System.Reflection;
using System.Text;

namespace DALRITRO.Common
{
    public static class ExtensionClass
    {
        /// <summary>
        /// Writes "name:value;" for every field, static ones included. Reference-type values other
        /// than strings are expanded recursively and then also appended through their ToString.
        /// </summary>
        public static string SerializeString(this Object obj)
        {
            if (obj == null)
                return string.Empty;

            FieldInfo[] infos = obj.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static);
            StringBuilder builder = new StringBuilder();
            foreach (FieldInfo fieldInfo in infos)
            {
                builder.Append(fieldInfo.Name + ":");
                Object value = fieldInfo.GetValue(obj);

                if (value != null)
                {
                    Type type = value.GetType();
                    // The type name is compared instead of the type, so any class named "String"
                    // is skipped.
                    if (type.IsClass && type.Name != "String")//string is one class
                        builder.Append(SerializeString(value));
                    builder.Append(value);
                }
                builder.Append(";");
            }
            return builder.ToString();
        }
    }
}
