/*
 * Static helpers used across the tool: dictionary lookups that fall back to a default, integer
 * parsing, byte-array conversions, and thin wrappers over message boxes, processes, host addresses
 * and the default browser. No method keeps any state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace MyTool
{
    /// <summary>
    /// Small helpers for dictionaries, numbers, bytes, processes and the system browser.
    /// </summary>
    public class MyTools
    {
        /// <summary>
        /// 程序文件名，不含扩展名，如 ConfigTool2-ws
        /// </summary>
        public static string GetApplicationExeName(Form form)
        {
            return Path.GetFileNameWithoutExtension(Application.ExecutablePath);
        }

        /// <summary>
        /// A null map (a config read error) or a missing key gives defaultValue.
        /// </summary>
        public static string GetDictionaryValue(Dictionary<string, string> map, string key, string defaultValue = null)
        {
            // The null key is tested before ContainsKey because Dictionary.ContainsKey throws
            // ArgumentNullException for a null key.
            if (map == null || key == null || !map.ContainsKey(key))
            {
                return defaultValue;
            }
            return map[key];
        }

        public static int GetDictionaryIntValue(Dictionary<string, string> map, string key, int defaultValue = 0)
        {
            // A missing key gives null, which TryParse rejects, so a missing key and a non-numeric
            // value both give defaultValue: "12" gives 12, while "12a" or no key gives
            // defaultValue.
            return GetIntNumber(GetDictionaryValue(map, key), defaultValue);
        }

        public static bool IsDictionaryValueEqual(Dictionary<string, string> map, string key, string value)
        {
            // A missing key or null map compares as null, so passing null as value tests that the
            // key is absent.
            return GetDictionaryValue(map, key) == value;
        }

        /// <summary>
        /// 添加或替换
        /// </summary>
        public static void AddDictonaryValue<T>(Dictionary<string, T> map, string key, T value)
        {
            map[key] = value;
        }

        public static int GetIntNumber(string text, int defaultValue)
        {
            int ret;
            // TryParse here accepts surrounding whitespace and a leading sign, but decimals, empty
            // text and values outside the int range give defaultValue.
            return int.TryParse(text, out ret) ? ret : defaultValue;
        }

        public static void ShowMsgBox(string message)
        {
            MessageBox.Show(message);
        }

        /// <summary>
        /// 用系统浏览器打开网页；Windows 以外用 xdg-open
        /// </summary>
        public static Process OpenWeb(string path)
        {
            // Win32NT covers every NT-based Windows; on any other platform xdg-open is started
            // with the path in quotes, so a path with spaces stays one argument.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Process.Start(path);
            }
            return Process.Start("xdg-open", "\"" + path + "\"");
        }

        public static string GetIPv4()
        {
            try
            {
                // Returns the first IPv4 address the host name resolves to and skips IPv6 entries;
                // a resolution error or no IPv4 entry gives 127.0.0.1.
                foreach (IPAddress ip in Dns.GetHostAddresses(Dns.GetHostName()))
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip.ToString();
                    }
                }
            }
            catch (Exception)
            {
            }
            return IPAddress.Loopback.ToString();
        }

        public static string GetNowDateString(string format)
        {
            return DateTime.Now.ToString(format);
        }

        /// <summary>
        /// 8 字节，低字节在前
        /// </summary>
        public static byte[] LongToBytes(long value)
        {
            byte[] ret = new byte[8];
            for (int i = 0; i < 8; i++)
            {
                // Shifting by 8*i and casting keeps byte i, least significant first: 0x0102 gives
                // 02 01 00 00 00 00 00 00, and a negative value keeps its two's-complement bytes.
                ret[i] = (byte)(value >> (8 * i));
            }
            return ret;
        }

        public static byte[] BytesPlusBytes(byte[] a, byte[] b)
        {
            return a.Concat(b).ToArray();
        }

        public static byte[] SubBytes(byte[] bytes, int start, int length)
        {
            byte[] ret = new byte[length];
            // Array.Copy throws when start + length runs past the end of bytes; nothing is padded.
            Array.Copy(bytes, start, ret, 0, length);
            return ret;
        }

        public static string ByteToHexStr(byte[] bytes)
        {
            // BitConverter gives uppercase pairs joined by '-', so {0x0A, 0xFF} becomes "0A-FF"
            // and then "0A FF"; an empty array gives an empty string.
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        public static string BytesToString(byte[] bytes)
        {
            // Encoding.Default depends on the runtime: the ANSI code page on .NET Framework on
            // Windows, UTF-8 on .NET Core, so non-ASCII bytes decode differently.
            return Encoding.Default.GetString(bytes);
        }

        public static void StopProcess(string name)
        {
            // The name is the process name without ".exe"; a process that has already exited or
            // cannot be killed is skipped so the rest are still tried.
            foreach (Process p in Process.GetProcessesByName(name))
            {
                try
                {
                    p.Kill();
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
