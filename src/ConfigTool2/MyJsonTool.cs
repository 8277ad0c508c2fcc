using System;
using System.Linq;
using System.Text;
using System.Runtime.Remoting.Messaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ConfigTool2
{
    class MyJsonTool
    {
        public const string JSON_NULL = @"{}";
        public const string JSON_SPLIT = @",";
        public const string JSON_COMON = @":";
        /// <summary>
        /// 字符串数组转化成json @param arrs json参数列表数组
        /// </summary>
        public static string ArrayToJsonStr(params string[] arrs)
        {
            // A null or odd-length list returns "{}", since every key needs a value.
            if (arrs == null || arrs.Length % 2 != 0) return JSON_NULL;
            StringBuilder sb = new StringBuilder("{");
            for (int i = 0; i < arrs.Length; i = i + 2)
            {
                if (i != 0) sb.Append(JSON_SPLIT);
                sb.Append(AppendQuot(arrs[i]));
                sb.Append(JSON_COMON);
                // Values are written as JSON strings, quotes, backslashes and control characters
                // escaped; keys are written as given. ("a","x\"y") gives {"a":"x\"y"}.
                sb.Append(JsonConvert.ToString(arrs[i + 1]));
            }
            sb.Append("}");
            return sb.ToString();
        }
        /// <summary>
        /// 添加引号
        /// </summary>
        private static string AppendQuot(string str)
        {
            // A null string is written as an empty quoted string.
            str = str == null ? "" : str;
            str = "\"" + str + "\"";
            return str;
        }
    }
}
