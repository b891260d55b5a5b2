using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018
{
    // Распознает формат Issuer Application Data (9F10) по Xml\Tags\9F10All.xml и пишет
    // временный Xml\Tags\9F10.xml, который читает (и удаляет) Tagging.tag.
    public class tag9F10
    {
        public string payTag = "Unknown"; // платежная система, чей формат 9F10 распознан ("CPA" - формат CCD)
        public string payTagEm;           // платежная система приложения
        public string verTag = "";        // версия формата (CVN)

        public tag9F10(string val9F10, string pay, RecordTag tagD5)
        {
            string dir = Directory.GetCurrentDirectory() + "\\Xml\\Tags\\";
            if (File.Exists(dir + "9F10.xml")) File.Delete(dir + "9F10.xml");
            if (string.IsNullOrEmpty(pay)) pay = payFromRid(Global.rid);
            payTagEm = pay;
            if (string.IsNullOrEmpty(val9F10) || !File.Exists(dir + "9F10All.xml")) return;
            string iad = val9F10.ToUpper();
            foreach (XElement app in XDocument.Load(dir + "9F10All.xml").Root.Elements("AppTag"))
            {
                string p = (string)app.Attribute("Pay");
                if (p != pay && p != "CPA") continue;
                Match m = Regex.Match(iad, (string)app.Attribute("Match"));
                if (!m.Success) continue;
                payTag = p;
                verTag = (string)app.Attribute("Version") + m.Groups[1].Value;
                if (p == "MasterCard")
                {
                    // Application Control (D5) длиннее 3 байт или счетчики по 16 байт - M/Chip Advance
                    string d5 = tagD5 == null ? null : tagD5.valTag;
                    bool adv = string.IsNullOrEmpty(d5) ? iad.Length >= 52 : d5.Length > 6;
                    Global.nowPay = adv ? "M/Chip Advance" : "M/Chip 4";
                    verTag = Global.nowPay + " " + verTag;
                }
                if (app.Elements("Byte").Any())
                    new XDocument(new XElement("MetaData", new XAttribute("Tag", "9F10"),
                        new XAttribute("Value", "Issuer Application Data"), app.Elements("Byte"))).Save(dir + "9F10.xml");
                return;
            }
        }

        // Платежная система по RID из списка приложений (для приложений из PSE/PPSE)
        static string payFromRid(string rid)
        {
            if (rid == null || Global.dictTableAL == null) return "";
            foreach (DataRow r in Global.dictTableAL.Rows)
                if (r[0].ToString().StartsWith(rid)) return r[2].ToString();
            return "";
        }
    }
}
