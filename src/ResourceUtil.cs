/*
 * Reads resources embedded in the given type's assembly under the name namespace.folder.file, and
 * serves UI texts from a tab-separated table. GetText parses Texts.tsv on first use only and keeps
 * it by key for the life of the object.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace ValneRia
{
    /// <summary>
    /// 埋め込みリソース "&lt;namespace&gt;.&lt;folder&gt;.&lt;file&gt;" を読み出す
    /// </summary>
    internal class ResourceUtil
    {
        private readonly Type type;
        private readonly string folder;
        private Dictionary<string, string[]> texts = null;

        public ResourceUtil(Type type, string folder)
        {
            this.type = type;
            this.folder = folder;
            return;
        }

        /// <summary>
        /// アドインの DLL があるフォルダ
        /// </summary>
        internal string GetDirectoryPath()
        {
            return Path.GetDirectoryName(type.Assembly.Location);
        }

        internal Stream GetResourceStream(string fileName)
        {
            // An unknown name gives a null stream, which the StreamReader in GetResourceText then
            // rejects.
            return type.Assembly.GetManifestResourceStream(type.Namespace + "." + folder + "." + fileName);
        }

        internal string GetResourceText(string fileName)
        {
            using (StreamReader reader = new(GetResourceStream(fileName)))
            {
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// テキスト表 (キー, 日本語, 英語) から UI 言語のテキストを返す 日本語(1041)以外は英語
        /// </summary>
        internal string GetText(string key)
        {
            if (texts == null)
            {
                texts = new();
                foreach (string line in GetResourceText("Texts.tsv").Split('\n'))
                {
                    // Lines are split on \n only, so a trailing \r from CRLF files is trimmed;
                    // rows without exactly three columns, such as blank lines, are skipped, and a
                    // repeated key keeps its last row.
                    string[] columns = line.TrimEnd('\r').Split('\t');
                    if (columns.Length == 3)
                    {
                        texts[columns[0]] = columns;
                    }
                }
            }
            // Column 1 is Japanese and column 2 English; a key missing from the table throws
            // KeyNotFoundException.
            return texts[key][CALSTRING_Contents.LanguageID_UI == 1041 ? 1 : 2];
        }
    }
}
