using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using PelteTor.Logger;

namespace PelteTor.Common
{
    /// <summary>
    /// 配置文件读写: XML serialization and in-place edits of XML files.
    /// </summary>
    public static class mConfig
    {
        /// <summary>
        /// The folder the program runs from, with no trailing separator.
        /// </summary>
        public static string GetRootPath()
        {
            return AppContext.BaseDirectory.TrimEnd('/', '\\');
        }

        public static bool XmlWrite(string path, object obj, Type[] extraTypes = null)
        {
            try
            {
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                var serializer = new XmlSerializer(obj.GetType(), extraTypes ?? Type.EmptyTypes);
                using (var writer = new StreamWriter(path, false))
                {
                    serializer.Serialize(writer, obj);
                }
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return false;
            }
        }

        public static object XmlRead(string path, Type type)
        {
            using (var reader = new StreamReader(path))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }

        /// <summary>
        /// With create set, a missing or unreadable file gives a new T instead of null.
        /// </summary>
        public static T XmlRead<T>(string path, bool create) where T : new()
        {
            try
            {
                return (T)XmlRead(path, typeof(T));
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                return create ? new T() : default(T);
            }
        }

        /// <summary>
        /// Sets the text of the first node that xpath selects (an element's text or an
        /// attribute's value) and saves the file.
        /// </summary>
        public static void SetXmlStr(string path, string xpath, string value)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            var node = doc.SelectSingleNode(xpath);
            if (node != null)
            {
                node.InnerText = value;
                doc.Save(path);
            }
        }

        public static void SetXmlStrList(string path, string xpath, string value)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlNode node in doc.SelectNodes(xpath))
            {
                node.InnerText = value;
            }
            doc.Save(path);
        }

        public static void ReplaceXmlStr(string path, string oldStr, string newStr)
        {
            File.WriteAllText(path, File.ReadAllText(path).Replace(oldStr, newStr));
        }

        public static void RemoveXmlNodes(string path, string xpath)
        {
            var doc = new XmlDocument();
            doc.Load(path);
            foreach (XmlNode node in doc.SelectNodes(xpath))
            {
                node.ParentNode.RemoveChild(node);
            }
            doc.Save(path);
        }

        /// <summary>
        /// Copies a folder tree, overwriting files already there. Either separator is accepted.
        /// </summary>
        public static void CopyDirectory(string src, string dest)
        {
            src = src.Replace('\\', '/');
            dest = dest.Replace('\\', '/');
            Directory.CreateDirectory(dest);
            foreach (var file in Directory.GetFiles(src))
            {
                File.Copy(file, Path.Combine(dest, Path.GetFileName(file)), true);
            }
            foreach (var dir in Directory.GetDirectories(src))
            {
                CopyDirectory(dir, Path.Combine(dest, Path.GetFileName(dir)));
            }
        }
    }
}
