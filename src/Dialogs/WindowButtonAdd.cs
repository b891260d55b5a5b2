/*
 * Collects script parameters as hex text fields and, on OK, stores them in tag as a List<string>
 * in field order. Short fields take 1 up to their maximum number of characters. Data fields need
 * an even number of at least two.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Параметры скрипта. mode "putd": tag = [тег, значение]; "updr": tag = [P1 (номер записи), P2, данные]. Все значения hex.
    /// </summary>
    public class WindowButtonAdd : SimpleDialog
    {
        public object tag;

        public WindowButtonAdd(string mode, object data) : base(mode == "putd" ? "PUT DATA" : "UPDATE RECORD", true)
        {
            // подпись и наибольшая длина (0 - данные: четное число hex-символов)
            string[] captions = mode == "putd"
                ? new[] { "Тег, P1P2 (1-4 hex)", "Значение (hex)" }
                : new[] { "Номер записи, P1 (1-2 hex)", "P2 = SFI*8+4 (1-2 hex)", "Данные записи (hex)" };
            // One entry per caption, in the same order.
            int[] maxLen = mode == "putd" ? new[] { 4, 0 } : new[] { 2, 2, 0 };
            TextBox[] fields = new TextBox[captions.Length];
            for (int i = 0; i < captions.Length; i++)
                fields[i] = addField(captions[i], "");
            addButtons(() =>
            {
                List<string> values = new List<string>();
                for (int i = 0; i < fields.Length; i++)
                {
                    string v = fields[i].Text.Replace(" ", "").ToUpper();
                    // Example: "0A" passes as P1 (1 to 2 characters), while data "ABC" fails
                    // because its length is odd.
                    bool ok = maxLen[i] > 0 ? fits(v, false, 1, maxLen[i]) : fits(v, false, 2, int.MaxValue) && v.Length % 2 == 0;
                    if (!check(ok, "Неверное значение: " + captions[i]))
                        return false;
                    values.Add(v);
                }
                // tag is set only after every field has passed.
                tag = values;
                return true;
            });
        }
    }
}
