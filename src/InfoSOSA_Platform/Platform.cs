/*
 * Loads MessageTable.xml from the application folder and serves messages and screen strings from
 * it by XPath lookup. SoInit must run before any lookup, or every lookup finds nothing and returns
 * an empty string.
 */
using System;
using System.IO;
using System.Xml;

namespace InfoSOSA_Platform
{
    /// <summary>
    /// プラットフォームの初期化
    /// </summary>
    public static class Platform
    {
        /// <summary>
        /// プロセスで使うメッセージテーブルを読み込む
        /// </summary>
        public static void SoInit()
        {
            MessageTable.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MessageTable.xml"));
        }
    }

    /// <summary>
    /// メッセージ・画面文字列テーブル(MessageTable.xml)
    /// </summary>
    public static class MessageTable
    {
        private static XmlDocument m_table = new XmlDocument();

        internal static void Load(string path)
        {
            // The file loads into a new document that is swapped in only on success, so a load
            // that throws leaves the earlier table in place.
            XmlDocument table = new XmlDocument();
            table.Load(path);
            m_table = table;
        }

        /// <summary>
        /// IDからメッセージを取得する
        /// </summary>
        public static string GetMessage(string id)
        {
            return Find("/MessageTable/Message[@id='" + id + "']");
        }

        /// <summary>
        /// 画面名とキーから文字列を取得する
        /// </summary>
        public static string GetResString(string form, string key)
        {
            // not(@index) stops this overload from matching indexed entries, which the
            // three-argument overload reads instead.
            return Find("/MessageTable/Form[@name='" + form + "']/Res[@key='" + key + "' and not(@index)]");
        }

        /// <summary>
        /// 画面名とキーと番号から文字列を取得する
        /// </summary>
        public static string GetResString(string form, string key, int index)
        {
            return Find("/MessageTable/Form[@name='" + form + "']/Res[@key='" + key + "' and @index='" + index + "']");
        }

        private static string Find(string xpath)
        {
            XmlNode node = m_table.SelectSingleNode(xpath);
            // A missing entry yields an empty string, never null.
            return node == null ? string.Empty : node.InnerText;
        }
    }
}
