/*
 * Turns integers into enum values, with a caller-supplied fallback for values the enum does not
 * define.
 */
namespace net.xBei.Helper
{
    public static class EnumHelper
    {
        /// <summary>
        /// 把整数转换为枚举，未定义的值（Flags枚举：含未定义的位）返回<paramref name="defaultValue"/>
        /// </summary>
        public static TEnum GetEnum<TEnum>(int value, TEnum defaultValue) where TEnum : struct, Enum
        {
            var result = (TEnum)Enum.ToObject(typeof(TEnum), value);
            if (Enum.IsDefined(result))
            {
                return result;
            }
            // For a plain enum, any value that is not defined is rejected.
            if (!typeof(TEnum).IsDefined(typeof(FlagsAttribute), false))
            {
                return defaultValue;
            }
            // For a Flags enum, all defined members are ORed into one mask, and a combination is
            // accepted only if it sets no bit outside that mask. With members 1 and 2, the value 3
            // is returned and 4 gives the default. With UserType, the value 3 gives GUEST.
            var flags = Enum.GetValues<TEnum>().Aggregate(0L, (all, flag) => all | Convert.ToInt64(flag));
            return (value & ~flags) == 0 ? result : defaultValue;
        }
    }
}
