/*
 * Collects a PIN in a masked field and stores it in text after OK; the trimmed input must be 4 to
 * 12 decimal digits.
 */
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    /// <summary>Ввод PIN (4-12 цифр) скрытым полем; text - введенный PIN.</summary>
    public class InputDate : SimpleDialog
    {
        public string text = "";

        public InputDate(string caption) : base("Ввод PIN", true)
        {
            TextBox field = addField(caption, "");
            field.UseSystemPasswordChar = true;
            addButtons(() =>
            {
                string v = field.Text.Trim();
                if (!check(fits(v, true, 4, 12), "PIN должен содержать от 4 до 12 цифр"))
                    return false;
                text = v;
                return true;
            });
        }
    }
}
