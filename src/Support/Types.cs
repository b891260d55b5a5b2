/*
 * Small shared types: plain records for a selected application, a read record and a key pair, a
 * splitter for a CVM rule, and helpers. The Functions classes in EMVCheckKNew2018 and
 * EmbossArmService only forward to EMWCheckKNew2018.Functions, so code in those namespaces reaches
 * the same conversions. Operations adds substring forwards, a Luhn check and value padding.
 */
using System;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Приложение, ответившее на SELECT
    /// </summary>
    public struct selApp
    {
        public string aid;
        public string code;
        public string com;
        public string inf;
        public string pay;
        public string sw;
        public string tag50;
    }

    /// <summary>
    /// Прочитанная запись (SFI, номер, значение)
    /// </summary>
    public struct readR
    {
        public string sfi;
        public string rrValue;
        public string numR;
    }

    /// <summary>
    /// Карточный и сессионный ключи текущей транзакции
    /// </summary>
    public class KeySet
    {
        public string keyCard;
        public string keySes;
    }

    /// <summary>
    /// Правило CVM (4 hex из тега 8E)
    /// </summary>
    public class tagCVM
    {
        public string bytes;
        public string b17;
        public string b161;
        public string b281;

        public tagCVM(string rule)
        {
            // b17 is character 1 and b161 characters 2 to 7 of the first byte's bit string; b281
            // is the second byte as two hex characters.
            bytes = rule;
            string bits = Functions.HexStringToBitString(Global.SubstringN(rule, 0, 2));
            b17 = Global.SubstringN(bits, 1, 1);
            b161 = Global.SubstringN(bits, 2, 6);
            b281 = Global.SubstringN(rule, 2, 2);
        }
    }

    /// <summary>
    /// Функции EMWCheckKNew2018.Functions для файлов пространства EMVCheckKNew2018
    /// </summary>
    public static class Functions
    {
        public static string ByteArrayToHexString(byte[] hex) { return EMWCheckKNew2018.Functions.ByteArrayToHexString(hex); }
        public static byte[] HexStringToByteArray(string hex) { return EMWCheckKNew2018.Functions.HexStringToByteArray(hex); }
        public static string ByteArrayToASCII(byte[] buff, string a) { return EMWCheckKNew2018.Functions.ByteArrayToASCII(buff, a); }
        public static string HexStringToBitString(string hex) { return EMWCheckKNew2018.Functions.HexStringToBitString(hex); }
        public static string BitStringToHexString(string bits) { return EMWCheckKNew2018.Functions.BitStringToHexString(bits); }
        public static int HexStringToInt(string hex) { return EMWCheckKNew2018.Functions.HexStringToInt(hex); }
        public static string IntToHexString(int x) { return EMWCheckKNew2018.Functions.IntToHexString(x); }
        public static string SetParity(string hex) { return EMWCheckKNew2018.Functions.SetParity(hex); }
    }
}

namespace EMWCheckKNew2018
{
    /// <summary>
    /// Функции, вызываемые в RecordTag.cs без имени класса
    /// </summary>
    public static class Operations
    {
        public static string SubstringN(string s, int start) { return EMVCheckKNew2018.Global.SubstringN(s, start); }
        public static string SubstringN(string s, int start, int len) { return EMVCheckKNew2018.Global.SubstringN(s, start, len); }

        /// <summary>
        /// Проверка PAN по алгоритму Луна (без заполнителей F)
        /// </summary>
        public static bool Luna(string pan)
        {
            // Trailing F padding is removed first; any other non-digit, or an empty number, fails
            // the check. Digits are taken from the right, every second one doubled and reduced by
            // 9 when above 9. Example: 79927398713 sums to 70 and passes.
            pan = (pan ?? "").TrimEnd('F', 'f');
            int sum = 0;
            for (int i = 0; i < pan.Length; i++)
            {
                int d = pan[pan.Length - 1 - i] - '0';
                if (d < 0 || d > 9) return false;
                if (i % 2 == 1) d = d * 2 > 9 ? d * 2 - 9 : d * 2;
                sum += d;
            }
            return pan.Length > 0 && sum % 10 == 0;
        }

        /// <summary>
        /// Значение тега, дополненное до его длины (числовой формат - нулями слева)
        /// </summary>
        public static string hexStringAdd(string val, string format, string lenTag)
        {
            // lenTag is a hex byte count. Format n pads zeros on the left and any other format on
            // the right; a longer value comes back unchanged. Example: 100, n, 06 gives
            // 000000000100.
            int len = Functions.HexStringToInt(lenTag) * 2;
            return format == "n" ? val.PadLeft(len, '0') : val.PadRight(len, '0');
        }
    }
}

namespace EmbossArmService
{
    /// <summary>
    /// Функции для установщика (снимает неоднозначность имени Functions)
    /// </summary>
    internal static class Functions
    {
        public static string ByteArrayToHexString(byte[] hex) { return EMWCheckKNew2018.Functions.ByteArrayToHexString(hex); }
        public static byte[] HexStringToByteArray(string hex) { return EMWCheckKNew2018.Functions.HexStringToByteArray(hex); }
    }
}
