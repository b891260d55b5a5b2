/*
 * Base for the small input dialogs. Subclass constructors stack labels and controls from top to
 * bottom with addLabel, addField and addControl, and call addButtons last. addButtons places OK
 * and Cancel below the controls and sizes the form to fit. OK closes the dialog only when the
 * supplied check returns true; with stopOnCancel, any other way of closing sets Global.stopRun.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Основа простых окон ввода: подписи и поля друг под другом, кнопки ОК / Отмена.
    /// stopOnCancel: закрытие без ОК ставит Global.stopRun.
    /// </summary>
    public class SimpleDialog : Form
    {
        /// <summary>
        /// y is the top of the next control, and each add moves it down.
        /// </summary>
        private int y = 12;
        private readonly int width;
        private readonly bool stopOnCancel;

        public SimpleDialog(string title, bool stopOnCancel, int width = 360)
        {
            Text = title;
            this.width = width;
            this.stopOnCancel = stopOnCancel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterScreen;
        }

        protected void addLabel(string text)
        {
            Controls.Add(new Label { Text = text, AutoSize = false, Bounds = new Rectangle(12, y, width, 18) });
            // Each label takes 18 pixels plus a 2-pixel gap.
            y += 20;
        }

        protected TextBox addField(string label, string text)
        {
            addLabel(label);
            TextBox box = new TextBox { Text = text ?? "" };
            addControl(box, 22);
            return box;
        }

        protected void addControl(Control c, int height)
        {
            c.Bounds = new Rectangle(12, y, width, height);
            Controls.Add(c);
            // Each control is followed by an 8-pixel gap.
            y += height + 8;
        }

        /// <summary>Кнопки ОК / Отмена; ok() проверяет ввод и сохраняет результат.</summary>
        protected void addButtons(Func<bool> ok)
        {
            // addButtons must come after all controls, because it places the buttons at y and sets
            // ClientSize from y.
            Button bOk = new Button { Text = "ОК", Bounds = new Rectangle(width - 168, y + 4, 80, 26) };
            Button bCancel = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Bounds = new Rectangle(width - 68, y + 4, 80, 26) };
            // Setting DialogResult closes a modal form; when ok() returns false the dialog stays
            // open.
            bOk.Click += (s, e) => { if (ok()) DialogResult = DialogResult.OK; };
            Controls.Add(bOk);
            Controls.Add(bCancel);
            AcceptButton = bOk;
            CancelButton = bCancel;
            ClientSize = new Size(width + 24, y + 42);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // Cancel, the close box and Escape all leave DialogResult other than OK.
            if (stopOnCancel && DialogResult != DialogResult.OK)
                Global.stopRun = true;
            base.OnFormClosed(e);
        }

        protected static bool check(bool ok, string message)
        {
            if (!ok)
                MessageBox.Show(message, "Внимание!");
            return ok;
        }

        /// <summary>s состоит из hex-символов (или цифр при digits) и имеет длину от min до max.</summary>
        public static bool fits(string s, bool digits, int min, int max)
        {
            if (s == null || s.Length < min || s.Length > max)
                return false;
            foreach (char c in s)
                if (digits ? c < '0' || c > '9' : !Uri.IsHexDigit(c))
                    return false;
            return true;
        }
    }
}
