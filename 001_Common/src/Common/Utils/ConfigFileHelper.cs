using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Common.Utils
{
    /// <summary>
    /// Marks a public field of a ConfigFileHelper class as one that a config file sets.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class GlobalOptionAttribute : Attribute
    {
    }

    /// <summary>
    /// Base of a settings class whose [GlobalOption] fields are read from and written to a config file of
    /// <c>Name = value</c> lines (blank lines are skipped). Instance holds the settings in use.
    /// </summary>
    [Serializable]
    public class ConfigFileHelper<T>
    {
        public static T Instance { get; set; }

        /// <summary>Sets the fields named in the config; throws ArgumentException on a line it can't use.</summary>
        protected void ReadConfigFile(TextReader tr)
        {
            string line;
            while ((line = tr.ReadLine()) != null)
            {
                if (line.Trim().Length == 0)
                    continue;
                int eq = line.IndexOf('=');
                if (eq < 0)
                    throw new ArgumentException("Config line is not 'Name = value': " + line);
                string name = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                FieldInfo field = GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance);
                if (field == null || !field.IsDefined(typeof(GlobalOptionAttribute), true))
                    throw new ArgumentException("Unknown config option: " + name);
                try
                {
                    field.SetValue(this, field.FieldType.IsEnum
                        ? Enum.Parse(field.FieldType, value, true)
                        : Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
                }
                catch (Exception e) when (e is FormatException || e is OverflowException)
                {
                    throw new ArgumentException(string.Format("Bad value for config option {0}: {1}", name, value), e);
                }
            }
        }

        /// <summary>Writes every [GlobalOption] field as a <c>Name = value</c> line that ReadConfigFile reads back.</summary>
        public void WriteToFile(string path)
        {
            using (StreamWriter sw = new StreamWriter(path))
            {
                foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (field.IsDefined(typeof(GlobalOptionAttribute), true))
                        sw.WriteLine("{0} = {1}", field.Name, Convert.ToString(field.GetValue(this), CultureInfo.InvariantCulture));
                }
            }
        }
    }
}
