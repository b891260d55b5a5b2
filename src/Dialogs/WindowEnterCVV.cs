using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Ввод данных для CryptoClass.checkCVV. type "PVV": date = PVKI, service = PIN, cvv = PVV;
    /// иначе (CVV1, CVV2, ICVV): date = срок YYMM, service = сервисный код, cvv = CVV.
    /// track2 (образ дорожки 2, тег 57) заполняет PAN, срок и сервисный код. close = true, если не нажато ОК.
    /// </summary>
    public class WindowEnterCVV : SimpleDialog
    {
        public bool close = true;
        public TextBox pan, date, service, cvv;

        public WindowEnterCVV(string type, string track2) : base("Проверка " + type, false)
        {
            bool pvv = type == "PVV";
            string p = "", d = "", s = "";
            int sep = track2 == null ? -1 : track2.ToUpper().IndexOf('D');
            if (sep > 0)
            {
                p = track2.Substring(0, sep);
                d = Global.SubstringN(track2, sep + 1, 4);
                s = Global.SubstringN(track2, sep + 5, 3);
            }
            pan = addField("PAN", p);
            date = addField(pvv ? "PVKI (1 цифра)" : "Срок действия, YYMM (4 цифры)", d);
            service = addField(pvv ? "PIN (4-12 цифр)" : "Сервисный код (3 цифры)", s);
            cvv = addField(pvv ? "PVV (4 цифры)" : type + " (3 цифры)", "");
            addButtons(() =>
            {
                // пустое поле передается в checkCVV как есть
                if (!check(ok(pan, 1, 19) && ok(date, pvv ? 1 : 4, pvv ? 1 : 4) && ok(service, pvv ? 4 : 3, pvv ? 12 : 3)
                    && ok(cvv, pvv ? 4 : 3, pvv ? 4 : 3), "Поля должны содержать только цифры указанной длины"))
                    return false;
                close = false;
                return true;
            });
        }

        private static bool ok(TextBox box, int min, int max)
        {
            box.Text = box.Text.Trim();
            return box.Text == "" || fits(box.Text, true, min, max);
        }
    }
}
