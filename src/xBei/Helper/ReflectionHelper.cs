/*
 * Reads a property by reflection and casts the value to T; the cast throws when the stored value
 * is not a T.
 */
using System.Reflection;

namespace net.xBei.Helper
{
    public static class ReflectionHelper
    {
        public static T GetValue<T>(this PropertyInfo property, object obj)
        {
            return (T)property.GetValue(obj);
        }
    }
}
