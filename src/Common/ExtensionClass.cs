using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;

namespace DALRITRO.Common
{
    public static class ExtensionClass
    {
        /// <summary>
        /// Writes "name:value;" for every field, static ones included. Reference-type values other
        /// than strings are expanded recursively and then also appended through their ToString;
        /// one that is already being expanded further out is appended through its ToString alone.
        /// </summary>
        /// <param name="path">The objects being expanded further out; callers leave it out.</param>
        public static string SerializeString(this Object obj, List<Object> path = null)
        {
            if (obj == null)
                return string.Empty;
            path = path ?? new List<Object>();
            path.Add(obj);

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
                    if (type.IsClass && type.Name != "String"//string is one class
                        && !path.Exists(o => ReferenceEquals(o, value)))
                        builder.Append(SerializeString(value, path));
                    builder.Append(value);
                }
                builder.Append(";");
            }
            path.RemoveAt(path.Count - 1);
            return builder.ToString();
        }
    }
}
