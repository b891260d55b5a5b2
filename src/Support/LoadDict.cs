/*
 * Fills DataTables from the XML files that SaveDict writes. Each load method clears its table and
 * reads one file under the Xml folder of the current directory, mapping the child elements of
 * every row element onto columns by position. A missing file leaves the table empty. import tells
 * by content whether an external file holds clear keys, encoders of either list or an encoder's
 * key set. It then merges or builds the matching table and saves it back through SaveDict.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Чтение словарей и ключей из файлов, записанных SaveDict
    /// </summary>
    public static class LoadDict
    {
        /// <summary>
        /// Element names in column order; read pairs names[i] with column i, so this order must
        /// match the table layout.
        /// </summary>
        private static readonly string[] encKeys = { "BIN", "Name", "KEY_AC", "KEY_MAC", "KEY_ENC", "KEY_IDN", "KEY_DCVV", "KEY_CVV", "KEY_PVV", "Option", "Half", "Half2" };
        private static readonly string[] clearKeys = { "BIN", "Name", "KEY_AC", "KEY_MAC", "KEY_ENC", "KEY_IDN", "KEY_DCVV", "KEY_CVV", "KEY_PVV",
            "AC_CV", "MAC_CV", "ENC_CV", "IDN_CV", "DCVV_CV", "CVV_CV", "PVV_CV", "MK_KEY", "Option" };
        /// <summary>
        /// Includes LenZ, the element import uses to tell these encoder files from those read with
        /// sfEncoders.
        /// </summary>
        private static readonly string[] hsmEncoders = { "Name", "Adress", "Port", "Var", "Protocol", "Lmk", "LenZ", "LenT", "Auto", "LenP", "KeyT", "ClrK", "ThlK", "PSI", "MAC_LEN" };
        private static readonly string[] sfEncoders = { "Name", "Adress", "Port", "Var", "Protocol", "Lmk", "MAC_LEN" };

        public static void loadSFEnc(DataTable t)
        {
            load(t, @"\Xml\KeysDict\SafeNetEncoders.xml", "Encoder", sfEncoders);
        }

        public static void loadSFKeys(DataTable t, string name)
        {
            load(t, @"\Xml\KeysSnet\" + name + ".xml", "Keyset", encKeys);
        }

        public static void loadEnc(DataTable t)
        {
            load(t, @"\Xml\KeysDict\HSMEncoders.xml", "Encoder", hsmEncoders);
        }

        public static void loadHSMKeys(DataTable t, string name)
        {
            load(t, @"\Xml\KeysEnc\" + name + ".xml", "Keyset", encKeys);
        }

        /// <summary>
        /// Ключи в открытом виде; длина MAC - в Global.macLen
        /// </summary>
        public static void loadClearKeys(DataTable t)
        {
            // When the file is missing, load returns null and the null-conditional keeps
            // Global.macLen unchanged; an empty MAC_LEN also keeps it.
            XDocument doc = load(t, @"\Xml\KeysDict\ClearValues.xml", "Keyset", clearKeys);
            XElement mac = doc?.Root.Element("MAC_LEN");
            if (mac != null && mac.Value != "")
            {
                Global.macLen = mac.Value;
            }
        }

        public static void loadPublicKeys(DataTable t)
        {
            load(t, @"\Xml\KeysDict\PublicKeys.xml", "PublicKey", "RID", "Index", "Modulus", "Exponent", "DATE");
        }

        public static void loadAppList(DataTable t)
        {
            load(t, @"\Xml\KeysDict\ApplicationList.xml", "Application", "AID", "Name", "Payment");
        }

        public static void loadTermTags(DataTable t)
        {
            load(t, @"\Xml\TagsTerminal.xml", "TagTerm", "Tag", "RID", "Name", "Value", "Format", "Length", "Detail");
        }

        public static void loadTagsEmv(DataTable t)
        {
            load(t, @"\Xml\TagsEmv.xml", "TagEmv", "Tag", "RID", "Name", "Format", "Length", "Detail");
        }

        /// <summary>
        /// Импорт файла шифраторов или набора ключей (форматы SaveDict) с сохранением в папку программы
        /// </summary>
        public static string import(string path)
        {
            // The kind is decided in this order: a root MAC_LEN element, then any LenZ, then any
            // Encoder. LenZ must come before Encoder because files with LenZ also contain Encoder
            // elements.
            XElement root = XDocument.Load(path).Root;
            string name = Path.GetFileNameWithoutExtension(path);
            if (root.Element("MAC_LEN") != null)
            {
                // read adds to the global table without clearing it, so imported rows join those
                // already loaded; the encoder branches below do the same.
                read(Global.dictTableKBC, path, "Keyset", clearKeys);
                if (root.Element("MAC_LEN").Value != "")
                {
                    Global.macLen = root.Element("MAC_LEN").Value;
                }
                SaveDict.saveClearKeys(Global.dictTableKBC, Global.macLen);
                return "наборы открытых ключей";
            }
            if (root.Descendants("LenZ").Any())
            {
                read(Global.dictTableEnc, path, "Encoder", hsmEncoders);
                SaveDict.saveEnc(Global.dictTableEnc);
                return "шифраторы Thales";
            }
            if (root.Descendants("Encoder").Any())
            {
                read(Global.dictTableSFEnc, path, "Encoder", sfEncoders);
                SaveDict.saveSFEnc(Global.dictTableSFEnc);
                return "шифраторы SafeNet";
            }
            // Any other file is read as a key set into a new table. Its file name must equal a
            // known encoder name, with the hsmEncoders table checked first.
            DataTable keys = new DataTable();
            CreateTables0.createHSMKeysDataTable(keys);
            read(keys, path, "Keyset", encKeys);
            // Quotes are doubled for the DataTable filter syntax: a'b becomes 'a''b'.
            if (Global.dictTableEnc.Select("Name = '" + name.Replace("'", "''") + "'").Length > 0)
            {
                SaveDict.saveHSMKeys(keys, name);
                return "ключи шифратора Thales " + name;
            }
            if (Global.dictTableSFEnc.Select("Name = '" + name.Replace("'", "''") + "'").Length > 0)
            {
                SaveDict.saveSFKeys(keys, name);
                return "ключи шифратора SafeNet " + name;
            }
            // No table has been saved when this is thrown.
            throw new Exception("нет шифратора с именем " + name);
        }

        /// <summary>
        /// Строки таблицы из файла папки программы; нет файла - пустая таблица
        /// </summary>
        private static XDocument load(DataTable t, string file, string row, params string[] names)
        {
            // Clearing first makes a reload replace the rows instead of adding to them; the path
            // depends on the current directory.
            t.Rows.Clear();
            return read(t, Directory.GetCurrentDirectory() + file, row, names);
        }

        /// <summary>
        /// Добавление строк из элементов row файла; столбцы по порядку имен элементов
        /// </summary>
        private static XDocument read(DataTable t, string path, string row, params string[] names)
        {
            if (!File.Exists(path))
            {
                return null;
            }
            XDocument doc = XDocument.Load(path);
            foreach (XElement el in doc.Descendants(row))
            {
                DataRow r = t.NewRow();
                for (int i = 0; i < names.Length; i++)
                {
                    // A missing element reads as empty text.
                    string val = (string)el.Element(names[i]) ?? "";
                    // Boolean columns get the parsed value, or DBNull when the text is empty or
                    // not a boolean literal.
                    if (t.Columns[i].DataType == typeof(bool))
                    {
                        bool b;
                        r[i] = bool.TryParse(val, out b) ? (object)b : DBNull.Value;
                    }
                    else
                    {
                        r[i] = val;
                    }
                }
                t.Rows.Add(r);
            }
            return doc;
        }
    }
}
