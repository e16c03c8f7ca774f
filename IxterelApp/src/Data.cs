/*
 * Extension readers for decoded engine replies, all going through Get, which returns null for a
 * null map or a missing key, so absent fields become defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixterel.App
{
    /// <summary>读取桥接回传结果的小帮手。
    /// 解码得到的结构无静态类型；缺字段不于此处抛错，交由各对话框自行处理。
    /// </summary>
    internal static class Data
    {
        public static object Get(this Dictionary<string, object> m, string key)
        {
            object v; return m != null && m.TryGetValue(key, out v) ? v : null;
        }
        public static Dictionary<string, object> Obj(this Dictionary<string, object> m, string key)
        {
            return Get(m, key) as Dictionary<string, object>;
        }
        /// <summary>A decoded value as an object, null when it is none.</summary>
        public static Dictionary<string, object> Obj(object value)
        {
            return value as Dictionary<string, object>;
        }
        public static string S(this Dictionary<string, object> m, string key)
        {
            object v = Get(m, key);
            return Convert.ToString(v);
        }
        public static string S(this Dictionary<string, object> m, string key, string fallback)
        {
            // A missing or empty field gives the fallback text.
            string v = S(m, key);
            return v == "" ? fallback : v;
        }
        public static bool Yes(this Dictionary<string, object> m, string key)
        {
            // Only a boxed boolean true counts; the string "true" or the number 1 gives false.
            return Equals(Get(m, key), true);
        }
        public static int N(this Dictionary<string, object> m, string key)
        {
            // Null gives 0, a decimal 2.5 rounds to even and gives 2, and non-numeric text throws.
            return Convert.ToInt32(Get(m, key));
        }
        public static object[] Arr(this Dictionary<string, object> m, string key)
        {
            return Get(m, key) as object[] ?? new object[0];
        }
        public static Dictionary<string, object>[] Rows(this Dictionary<string, object> m, string key)
        {
            // A missing key gives an empty array, but any element that is not an object makes Cast
            // throw.
            return Arr(m, key).Cast<Dictionary<string, object>>().ToArray();
        }
        public static string[] Paths(this Dictionary<string, object> m, string key)
        {
            return Arr(m, key).Select(Convert.ToString).ToArray();
        }
        public static string Hash(byte[] bytes)
        {
            // SHA-256 as 64 hex digits, the form the update manifest carries.
            using (var sha = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }
    }
}
