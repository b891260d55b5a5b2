/*
 * Chooses a caption, a length range and whether empty input is allowed from mode, then shows one
 * field. On OK it stores the trimmed, upper-cased value in newName. Example: mode "arp0012" shows
 * the default "0012" and requires exactly 4 hex characters.
 */
using System.Windows.Forms;
using EMVCheckKNew2018;

namespace EMWCheckKNew2018
{
    /// <summary>
    /// Ввод одного hex-значения. mode: "data" (тег GET DATA), "psn"+5F34, "IVCVC3 Track 1/2",
    /// или вид ("arp", "arc", "csu") + значение по умолчанию. newName сохраняет значение по умолчанию при отмене.
    /// </summary>
    public class EnterField : SimpleDialog
    {
        public string newName;

        public EnterField(object owner, string mode) : base("Ввод значения", true)
        {
            string caption;
            int min, max;
            bool emptyOk = false;
            newName = "";
            // The "data" and IVCVC3 modes have no default part, so their field starts empty.
            if (mode == "data")
            {
                caption = "Тег для GET DATA (1-4 hex)";
                min = 1; max = 4;
            }
            else if (mode.StartsWith("IVCVC3"))
            {
                caption = mode + " (4 hex; пусто - рассчитать)";
                min = max = 4; emptyOk = true;
            }
            else
            {
                // Here mode must have at least three characters, because Substring(0, 3) needs
                // them.
                newName = mode.Length > 3 ? mode.Substring(3) : "";
                switch (mode.Substring(0, 3))
                {
                    case "psn":
                        caption = "PAN Sequence Number, 5F34 (2 hex; пусто - 00)";
                        min = max = 2; emptyOk = true;
                        break;
                    case "arp":
                        caption = "ARPC Response Code (4 hex)";
                        min = max = 4;
                        break;
                    case "arc":
                        caption = "Authorisation Response Code, ARC (4 hex)";
                        min = max = 4;
                        break;
                    case "csu":
                        caption = "Card Status Update, CSU (8 hex)";
                        min = max = 8;
                        break;
                    // Any other prefix uses a generic caption and allows 0 to 512 hex characters,
                    // so empty input also passes.
                    default:
                        caption = mode + " (hex)";
                        min = 0; max = 512;
                        break;
                }
            }
            TextBox field = addField(caption, newName);
            addButtons(() =>
            {
                string v = field.Text.Trim().ToUpper();
                // Empty input passes through emptyOk or through a minimum of 0. Example: psn with
                // "" is accepted, while arc with "12" is refused because it needs 4 characters.
                if (!check((emptyOk && v == "") || fits(v, false, min, max), "Неверное значение: " + caption))
                    return false;
                newName = v;
                return true;
            });
        }
    }
}
