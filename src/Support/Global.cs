/*
 * Holds program-wide state: dictionary DataTables, the crypto object, a stop flag and card values
 * found during processing. It also provides helpers for safe substrings, hex spacing, block
 * padding, key lookup by PAN and tag lookup by RID. The lookups read fixed column positions;
 * findTerm and findNameTag expect the tag in column 0 and the RID in column 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Общие данные и функции программы
    /// </summary>
    public static class Global
    {
        public static DataTable dictTableTEmv = new DataTable("TagsEmv");
        public static DataTable dictTableTT = new DataTable("TagsTerminal");
        public static DataTable dictTableKPC = new DataTable("PublicKeys");
        public static DataTable dictTableAL = new DataTable("Applications");
        /// <summary>
        /// Clear key sets: column 0 is the BIN matched against the PAN, and columns 1 to 8 and
        /// Option feed ClearKeyNow.
        /// </summary>
        public static DataTable dictTableKBC = new DataTable("ClearKeys");
        public static DataTable dictTableHSM = new DataTable("HSMKeys");
        public static DataTable dictTableSF = new DataTable("SafeNetKeys");
        public static DataTable dictTableEnc = new DataTable("HSMEncoders");
        public static DataTable dictTableSFEnc = new DataTable("SafeNetEncoders");

        public static CryptoClass cryptographia;
        /// <summary>
        /// Set by SimpleDialog when a stopOnCancel dialog closes without OK.
        /// </summary>
        public static bool stopRun;
        public static RecordTag CVN;
        public static RecordTag CVR;
        public static string Counters;
        public static string algInd;
        public static string rid;
        public static List<string> tags = new List<string>();
        public static string nowPay;
        public static string tag9F11;
        /// <summary>
        /// MAC lengths are kept as text; CryptoSettings replaces them when settings are saved or an
        /// encoder is made current.
        /// </summary>
        public static string macLen = "8";
        public static string macLenHSM = "8";
        public static string macLenSF = "8";

        /// <summary>
        /// Подстрока без исключений: за пределами строки - пустая строка
        /// </summary>
        public static string SubstringN(this string s, int start)
        {
            // An int.MaxValue length returns everything from start to the end.
            return SubstringN(s, start, int.MaxValue);
        }

        public static string SubstringN(this string s, int start, int len)
        {
            if (s == null) return "";
            // A negative start is clamped to 0. Example: SubstringN("1234", -2, 3) gives "123",
            // and SubstringN("1234", 3, 5) gives "4".
            if (start < 0) start = 0;
            if (start >= s.Length || len <= 0) return "";
            return s.Substring(start, Math.Min(len, s.Length - start));
        }

        public static string addSpaceToHex(string hex)
        {
            if (hex == null) return null;
            string res = "";
            // Splits the text into pairs joined by single spaces; an odd length leaves the last
            // character alone, so "ABCDE" becomes "AB CD E".
            for (int i = 0; i < hex.Length; i += 2)
            {
                res += (i > 0 ? " " : "") + SubstringN(hex, i, 2);
            }
            return res;
        }

        public static string addSpace(string bits)
        {
            return addSpaceToHex(bits);
        }

        /// <summary>
        /// Дополнение данных до кратности 8 байтам (ISO 9797-1 метод 2; для VISA CVN 0A/11 - нулями)
        /// </summary>
        public static string add80(string hex)
        {
            // Example: "0102" becomes "0102800000000000", which is 8 bytes. Input that is already
            // 16 characters gains a whole extra block.
            hex += "80";
            while (hex.Length % 16 != 0) hex += "00";
            return hex;
        }

        public static string add80(string hex, string rid)
        {
            // With zero-only padding, input that already fills whole blocks gets nothing added.
            if (rid == "A000000003" && CVN != null && (CVN.valTag == "0A" || CVN.valTag == "11"))
            {
                while (hex.Length % 16 != 0) hex += "00";
                return hex;
            }
            return add80(hex);
        }

        public static string createLen(string hex)
        {
            // Half the hex length gives the byte count that is encoded as a TLV length.
            return EMWCheckKNew2018.Functions.ConvertLengthToTlvFormat(hex.Length / 2);
        }

        /// <summary>
        /// The out index tells which row was used, so callers can read the same row again later
        /// with findKey(int).
        /// </summary>
        public static ClearKeyNow findKey(string pan, out int index) { return keyForPan(dictTableKBC, pan, out index); }
        public static ClearKeyNow findKey(int index) { return keyRow(dictTableKBC, index); }
        public static ClearKeyNow findKeyHSM(string pan, out int index) { return keyForPan(dictTableHSM, pan, out index); }
        public static ClearKeyNow findKeyHSM(int index) { return keyRow(dictTableHSM, index); }
        public static ClearKeyNow findKeySF(string pan, out int index) { return keyForPan(dictTableSF, pan, out index); }
        public static ClearKeyNow findKeySF(int index) { return keyRow(dictTableSF, index); }

        /// <summary>
        /// Набор ключей, BIN которого - начало PAN (иначе первый набор)
        /// </summary>
        private static ClearKeyNow keyForPan(DataTable t, string pan, out int index)
        {
            // With index starting at 0, the first set is returned when no BIN matches; an empty
            // table gives an all-empty ClearKeyNow.
            index = 0;
            for (int i = 0; i < t.Rows.Count; i++)
            {
                string bin = t.Rows[i][0].ToString();
                // Rows with an empty BIN are skipped, and the first matching row wins, not the
                // longest BIN.
                if (bin != "" && pan != null && pan.StartsWith(bin))
                {
                    index = i;
                    break;
                }
            }
            return keyRow(t, index);
        }

        private static ClearKeyNow keyRow(DataTable t, int index)
        {
            if (index < 0 || index >= t.Rows.Count)
            {
                return new ClearKeyNow("", "", false, "", "", "", "", "", "", "", "");
            }
            DataRow r = t.Rows[index];
            // The MK_KEY column is optional; the flag is true only when its stored text is exactly
            // "True".
            bool mk = t.Columns.Contains("MK_KEY") && r["MK_KEY"].ToString() == "True";
            return new ClearKeyNow(r[1].ToString(), r[0].ToString(), mk, r["Option"].ToString(), r[2].ToString(), r[3].ToString(), r[4].ToString(), r[5].ToString(), r[6].ToString(), r[7].ToString(), r[8].ToString());
        }

        /// <summary>
        /// Значение столбца ret в строке, где столбцы c0 и c1 равны k0 и k1 (пустой k0 - любой)
        /// </summary>
        public static string findElement(DataTable t, string k0, int c0, string k1, int c1, int ret, out string rest)
        {
            // rest is always returned empty.
            rest = "";
            foreach (DataRow r in t.Rows)
            {
                // The first row matching both keys wins; when none matches, the result is an empty
                // string.
                if ((k0 == "" || r[c0].ToString() == k0) && r[c1].ToString() == k1)
                {
                    return r[ret].ToString();
                }
            }
            return "";
        }

        public static RecordTag findElementInTable(DataTable t, string tag, int tagCol, string rid, int ridCol, string name, int nameCol)
        {
            foreach (DataRow r in t.Rows)
            {
                if (r[tagCol].ToString() == tag && r[ridCol].ToString() == rid && r[nameCol].ToString() == name)
                {
                    return termTag(r);
                }
            }
            // No match returns a blank RecordTag rather than null.
            return new RecordTag();
        }

        /// <summary>
        /// Терминальный тег для RID, иначе общий (0000000000)
        /// </summary>
        public static RecordTag findTerm(string tag, string rid)
        {
            // A row for the exact RID is returned at once; otherwise the last generic row seen is
            // used.
            DataRow found = null;
            foreach (DataRow r in dictTableTT.Rows)
            {
                if (r[0].ToString() != tag) continue;
                if (r[1].ToString() == rid) return termTag(r);
                if (r[1].ToString() == "0000000000") found = r;
            }
            return found == null ? new RecordTag() : termTag(found);
        }

        private static RecordTag termTag(DataRow r)
        {
            string val = r["Value"].ToString();
            RecordTag t = new RecordTag();
            t.numTag = r["Tag"].ToString();
            t.namTag = r["Name"].ToString();
            t.valTag = val;
            // Both lengths come from the value. Example: a 4-character value gives lenTag "02" and
            // intLen "2".
            t.lenTag = (val.Length / 2).ToString("X2");
            t.intLen = (val.Length / 2).ToString();
            t.format = r["Format"].ToString();
            t.imInd = 0;
            t.failed = "";
            t.right = true;
            t.isEmpty = false;
            return t;
        }

        /// <summary>
        /// Имя тега по словарю для RID, иначе общее; "Unknown Tag Name", если нет
        /// </summary>
        public static string findNameTag(DataTable t, string tag, string rid, out string detail, out string format, out string value)
        {
            detail = format = value = "";
            DataRow found = null;
            foreach (DataRow r in t.Rows)
            {
                if (r[0].ToString() != tag) continue;
                // A RID match ends the search; a generic row is kept only as a fallback.
                if (r[1].ToString() == rid) { found = r; break; }
                if (r[1].ToString() == "0000000000") found = r;
            }
            if (found == null) return "Unknown Tag Name";
            detail = found["Detail"].ToString();
            format = found["Format"].ToString();
            // The Value column is optional in the dictionary tables.
            value = t.Columns.Contains("Value") ? found["Value"].ToString() : "";
            return found["Name"].ToString();
        }

        public static string newNamTagFind(string tag, string rid, out string full, out string shot)
        {
            string f, v;
            full = findNameTag(dictTableTEmv, tag, rid, out shot, out f, out v);
            // When the EMV dictionary lacks the tag, the terminal tag dictionary is searched.
            if (full == "Unknown Tag Name")
            {
                full = findNameTag(dictTableTT, tag, rid, out shot, out f, out v);
            }
            return full;
        }

        public static string monthText(string month)
        {
            string[] names = { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль", "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" };
            int m;
            // Text that is not a number from 1 to 12 is returned unchanged; for example "13" stays
            // "13".
            return int.TryParse(month, out m) && m >= 1 && m <= 12 ? names[m - 1] : month;
        }

        public static string typeTransaction(string hex9C)
        {
            // Only these five 9C codes have names; any other code gives "Неизвестный тип".
            switch (hex9C)
            {
                case "00": return "Покупка";
                case "01": return "Выдача наличных";
                case "09": return "Покупка с выдачей наличных";
                case "20": return "Возврат";
                case "30": return "Запрос баланса";
                default: return "Неизвестный тип";
            }
        }
    }
}
