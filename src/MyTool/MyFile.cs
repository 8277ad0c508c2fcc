/*
 * Static helpers for file access used across the tool: readers for plain and grouped key=value
 * config files, line and whole-file readers, text and byte writers, a log appender and a directory
 * copy. The text readers open files with Encoding.Default. ReadKeyValuesFromConfig and ReadLines
 * return an empty result for a missing file but null when reading throws, so callers need to
 * handle both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Diagnostics;


namespace MyTool
{
    public class MyFile
    {
        /// <summary>
        /// 读取配置文件的内容，带组
        /// </summary>
        /// <param name="path">路径</param>
        /// <returns></returns>
        public static Dictionary<string, Dictionary<string, string>> ReadKeyDicValuesFromConfig(string path)
        {
            // Lines starting with // and blank lines are dropped before parsing.
            var lines = MyFile.ReadLines(path, "//");
            bool isGroupStart = false;
            // A group header is a whole line like [Net] of word characters; a pair is word
            // characters, =, then the rest of the line.
            Regex gre = new Regex(@"^\[([\w]+)\]$");
            // kvre is not anchored at the start, so in a b=c it takes b as the key.
            Regex kvre = new Regex(@"([\w]+)=(.*)$");
            string curgname=null;
            Dictionary<string, Dictionary<string, string>> szdic = new Dictionary<string, Dictionary<string, string>>();
            for (var i = 0; i < lines.Count; i++)
            {
                if (gre.IsMatch(lines[i])) {
                    isGroupStart = true;
                    curgname = gre.Match(lines[i]).Groups[1].Value;
                    if(!szdic.ContainsKey(curgname)){
                        szdic.Add(curgname, new Dictionary<string,string>());
                    }
                }
                else if (isGroupStart && kvre.IsMatch(lines[i]))
                {
                    GroupCollection kv = kvre.Match(lines[i]).Groups;
                    // The first value for a key in a group wins; a repeated header adds to the
                    // same group.
                    if(!szdic[curgname].ContainsKey(kv[1].Value)){
                        szdic[curgname].Add(kv[1].Value,kv[2].Value);
                    }
                }
            }
            return szdic;
        }

        /// <summary>
        /// 读取key=value格式的ini文件
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static Dictionary<string, string> ReadKeyValuesFromConfig(string path)
        {
            var ret = new Dictionary<string, string>();
            try
            {
                if (File.Exists(path))
                {
                    StreamReader sr = new StreamReader(path, Encoding.Default);
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("//"))
                        {
                            continue;
                        }
                        if (line.IndexOf('=') < 0)
                        {
                            continue;
                        }
                        var kv = line.Split('=');
                        // The value is everything after the first =, so url=a=b gives key url and
                        // value a=b; the key is not trimmed.
                        var value = line.Substring(line.IndexOf('=') + 1);
                        // A later line with the same key overwrites the earlier value, unlike the
                        // grouped reader.
                        if (ret.ContainsKey(kv[0]))
                        {
                            ret[kv[0]] = value;
                        }
                        else
                        {
                            ret.Add(kv[0], value);
                        }
                    }
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                return null;
            }
            return ret;
        }
        /// <summary>
        /// 方便读取指令文件
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="noteFlag">若读到行时出现这个flag，则不加入结果中</param>
        /// <returns></returns>
        public static List<String> ReadLines(string path, string noteFlag = null, bool noBlankLine = true)
        {
            var ret = new List<String>();
            try
            {
                if (File.Exists(path))
                {
                    StreamReader sr = new StreamReader(path, Encoding.Default);
                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        // A comment line is dropped only when it starts with noteFlag;
                        // whitespace-only lines are dropped when noBlankLine is true.
                        if (noteFlag != null && line.StartsWith(noteFlag))
                        {
                            continue;
                        }
                        if (noBlankLine && line.Trim().Length == 0)
                        {
                            continue;
                        }
                        ret.Add(line);
                    }
                    sr.Close();
                }
            }
            catch (Exception e)
            {
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Opens path in Windows Explorer.
        /// </summary>
        public static void openFolder(String path)
        {
            Process.Start("explorer.exe",path);
        }

        /// <summary>
        /// append chooses between adding to an existing file and replacing its content.
        /// </summary>
        public static void Write(string path,string txt, bool append,Encoding encoding)
        {
            StreamWriter sw = new StreamWriter(path,append, encoding); //创建日志文件写入流
            sw.Write(txt); //写入log信息 
            sw.Flush();
            sw.Close(); //关闭文件流
        }

        public static void CreateFolderIfNotExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        /// <summary>
        /// Appends a timestamped line ending in CRLF to log.txt in the current working directory.
        /// </summary>
        public static void WriteLog(string msg) {
            Write("log.txt", DateTime.Now.ToString()+">>"+msg+"\r\n", true, Encoding.Default);
        }

        /// <summary>
        /// Returns null for a null or missing path; otherwise the whole text decoded with encoding,
        /// Encoding.Default when none is given.
        /// </summary>
        public static string ReadFile(string path, Encoding encoding = null)
        {
            encoding = encoding ?? Encoding.Default;
            if (path!=null && File.Exists(path))
            {
                StreamReader sr = new StreamReader(path, encoding);
                var txt = sr.ReadToEnd();
                sr.Close();
                return txt;
            }
            return null;
        }

        public static string ReplaceFileNameSpecailChar(string fileName,string replaceChar= "_")
        {
            if(fileName==null || replaceChar==null){
                return fileName;
            }
            // Matches any of : ; / \ | , * ? " < >, e.g. a:b?c becomes a_b_c.
            Regex regSpecChars = new Regex(@"\:|\;|\/|\\|\||\,|\*|\?|""|\<|\>");
            return regSpecChars.Replace(fileName, replaceChar);
        }

        public static bool IsExist(string fileName)
        {
            if(fileName==null){
                return false;
            }
            return System.IO.File.Exists(fileName);
        }

        /// <summary>
        /// Writes one key=value line per entry ending in CRLF, replacing the file; a null map or
        /// name does nothing.
        /// </summary>
        public static void SaveMapToFile(Dictionary<string, string> map, string fileName)
        {
            if (map == null || fileName == null) {
                return;
            }
            StringBuilder sb = new StringBuilder();
            const string split = "=";
            const string lineSplit = "\r\n";
            foreach (var item in map.Keys)
            {
                sb.Append(item);
                sb.Append(split);
                sb.Append(map[item]);
                sb.Append(lineSplit);
            }
            Write(fileName, sb.ToString(), false, UTF8Encoding.UTF8);
        }

        /// <summary>
        /// A missing file is skipped without error.
        /// </summary>
        public static void Delete(string path)
        {
            if (!File.Exists(path))
            {
                return;
            }
            File.Delete(path);
        }

        /// <summary>
        /// Copies files and then subfolders recursively, creating dstdir as needed; with overwrite
        /// false, File.Copy throws on an existing target file.
        /// </summary>
        public static void CopyDirectory(string srcdir, string dstdir, bool overwrite = false)
        {
            if (!Directory.Exists(dstdir))
                Directory.CreateDirectory(dstdir);

            foreach (string file in Directory.GetFiles(srcdir))
                File.Copy(file, Path.Combine(dstdir, Path.GetFileName(file)), overwrite);

            foreach (string folder in Directory.GetDirectories(srcdir))
                CopyDirectory(folder, Path.Combine(dstdir, Path.GetFileName(folder)), overwrite);
        }

        /// <summary>
        /// Reads the whole file into memory; a file longer than int.MaxValue bytes throws.
        /// </summary>
        public static byte[] ReadBytes(string filename)
        {
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
            BinaryReader br = new BinaryReader(fs);
            long length = fs.Length;
            if (length > int.MaxValue)
            {
                fs.Close();
                throw new Exception("File length is too long,please use other method to read!");
            }
            int numBytesToRead = (int)length;
            var ret = br.ReadBytes(numBytesToRead);
            br.Close();
            fs.Close();
            return ret;
        }

        /// <summary>
        /// FileMode.Create makes a new file or truncates an existing one before the bytes are
        /// written.
        /// </summary>
        public static void Write(string filename, Byte[] bytes)
        {
            //创建一个文件流
            FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
            BinaryWriter br = new BinaryWriter(fs);
            br.Write(bytes);
            //关闭文件流
            br.Close();
            //关闭文件
            fs.Close();

        }
    }
}
