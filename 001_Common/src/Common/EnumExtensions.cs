/*
 * Caches the names of an enum's values in both directions, so converting a value to its name, or a
 * name back to its value, is a dictionary lookup. The constructor fills both maps once.
 * ToStringFast adds to the name map when it meets a value it has not seen, while the two parse
 * methods only read the name-to-value map.
 */
namespace Microsoft.MT
{
    using System;
    using System.Collections.Generic;

    public class EnumExtensions<T>
    {
        private readonly Dictionary<T, string> _toStringCache;
        private readonly Dictionary<string, T> _toEnumCache;

        public EnumExtensions()
        {
            // T is not constrained to enums by the declaration, so this check runs at construction
            // and throws for any other type.
            if (!typeof(T).IsEnum)
                throw new ArgumentOutOfRangeException("T", "the type can only be an enumeration");

            T[] arr = (T[])Enum.GetValues(typeof(T));

            _toStringCache = new Dictionary<T, string>(arr.Length);
            _toEnumCache = new Dictionary<string, T>(arr.Length);

            // Both maps key on the text ToString returns, so a name that ToString never yields for
            // any value, such as a second name sharing a value, cannot be parsed.
            foreach (T value in arr)
            {
                _toStringCache[value] = value.ToString();
                _toEnumCache[value.ToString()] = value;
            }
        }

        public string ToStringFast(T value)
        {
            string returnedValue;

            // A value outside the declared members, such as a cast integer, falls through to
            // ToString and is then cached; "(Unknown)" is returned only if that call throws.
            if (_toStringCache.ContainsKey(value) == true)
                returnedValue = _toStringCache[value];
            else
            {
                returnedValue = "(Unknown)";
                try
                {
                    returnedValue = value.ToString();
                    _toStringCache[value] = returnedValue;
                }
                catch { }
            }

            return returnedValue;
        }

        public T[] ParseArray(string[] enums)
        {
            if (enums == null)
                return null;

            T[] typedEnums = new T[enums.Length];
            int index = 0;

            foreach (string val in enums)
            {
                // Matching is exact and case-sensitive, and the first unknown string aborts the
                // whole array with an exception.
                if (_toEnumCache.ContainsKey(val) == true)
                    typedEnums[index] = _toEnumCache[val];
                else
                    throw new ArgumentOutOfRangeException(String.Format("value {0} is not a valid enum", val), "enums");
                index++;
            }

            return typedEnums;
        }

        public T ParseFast(string enumString)
        {
            T returnedValue;

            // A null string yields default(T), the enum's zero value, rather than an error.
            if (enumString == null)
                returnedValue = default(T);
            else if (_toEnumCache.ContainsKey(enumString) == true)
                returnedValue = _toEnumCache[enumString];
            else
                throw new ArgumentOutOfRangeException(String.Format("value {0} is not a valid enum", enumString), "enumString");

            return returnedValue;
        }
    }
}
