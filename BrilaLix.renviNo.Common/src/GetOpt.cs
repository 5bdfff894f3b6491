using System;
using System.Reflection;

namespace BrilaLix.renviNo.Common
{
    /// <summary>
    /// Command line options as the public fields of a derived class: "-name" sets a bool field to
    /// true, "-name value" sets a string or int field (names match without regard to case).
    /// An argument that names no field is logged and skipped.
    /// </summary>
    public class GetOpt
    {
        public void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                FieldInfo field = args[i].StartsWith("-") ? GetType().GetField(args[i].TrimStart('-'),
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) : null;
                if (field == null)
                {
                    Logger.Info("Ignoring argument {0}", args[i]);
                }
                else if (field.FieldType == typeof(bool))
                {
                    field.SetValue(this, true);
                }
                else if (i + 1 < args.Length)
                {
                    field.SetValue(this, Convert.ChangeType(args[++i], field.FieldType));
                }
            }
        }
    }
}
