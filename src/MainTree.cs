/*
 * Builds a WinForms report tree for one card check and keeps the running list of tags gathered
 * during it. Response trees arrive through addList or fillingTree and are rendered under the
 * application node, either as command blocks or into named sections. Their tags go into the flat
 * list that findTag, the DOL builders and refreshTree read. Each node that show renders is
 * remembered with its tag, so refreshTree can redraw them after masking or value changes, rebuild
 * the read-tag list and push the worst status up from sections to the root. Image index 0 marks a
 * passed item, 1 a failed one and 2 a warning.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Дерево отчета проверки: заголовок, раздел "Приложение" (команды, сообщения, разделы проверок),
    /// список тегов (прочитанные с карты и использованные терминальные) и заполнение DOL
    /// </summary>
    public class MainTree
    {
        /// <summary>
        /// Top of the report; refreshTree recomputes its status last, from its direct children.
        /// </summary>
        public TreeNode root;
        /// <summary>
        /// Created detached from root here; refreshTree clears it, refills it from the stored tags
        /// and puts the count in its text.
        /// </summary>
        public TreeNode read;
        /// <summary>
        /// Passed to the terminal-table and dictionary lookups in returnDol.
        /// </summary>
        public string rid;
        public int numTree;
        /// <summary>
        /// When true, setNode masks the values of tags 5A and 57; maskpan sets it.
        /// </summary>
        public bool mark;
        /// <summary>
        /// Used as the DOL value for element 91 when 91 is not in the stored list and this is
        /// non-empty.
        /// </summary>
        public string iAUD;

        /// <summary>
        /// Longest value shown in a node text; cut shortens longer ones and keeps the full value in
        /// TreeNode.Tag.
        /// </summary>
        private const int WIDTH = 120;
        // Данные транзакции для тега "98" (вход криптограммы) - в этом порядке
        private static readonly string[] data98 = { "9F02", "9F03", "9F1A", "95", "5F2A", "9A", "9C", "9F37" };
        /// <summary>
        /// Passed to Tagging.tag when a tag is broken down.
        /// </summary>
        private readonly string pay;
        /// <summary>
        /// Parent of command blocks, plain lines and named sections; only sections have a non-empty
        /// Name.
        /// </summary>
        private readonly TreeNode app;
        /// <summary>
        /// Flat tag store: its root's children, in insertion order, back findTag, the DOL builders
        /// and the read-tag list.
        /// </summary>
        private readonly CreateTree list = new CreateTree("Прочитанные теги");
        /// <summary>
        /// Each node created by show, paired with the tag it displays, so refreshTree can redraw
        /// it.
        /// </summary>
        private readonly List<KeyValuePair<TreeNode, RecordTag>> shown = new List<KeyValuePair<TreeNode, RecordTag>>();
        /// <summary>
        /// Cached breakdown per tag, together with the value it was built from; a changed valTag
        /// causes a rebuild.
        /// </summary>
        private readonly Dictionary<RecordTag, Tuple<string, TreeNode>> parsed = new Dictionary<RecordTag, Tuple<string, TreeNode>>();
        /// <summary>
        /// Last extra tag handed to addList or fillingTree; it stays in effect for later breakdowns
        /// until another one is given.
        /// </summary>
        private RecordTag tagD5;
        /// <summary>
        /// Set by sortTags; makes refreshTree list the stored tags ordered by number.
        /// </summary>
        private bool sorted;

        /// <summary>
        /// The information node gets the time, the check, the payment system, the AID, the ATR and,
        /// when given, the status-word line; the application node starts empty and is named
        /// Приложение.
        /// </summary>
        public MainTree(string nameButton, string aid, string atr, string pay, string rid, string sw, string typeCl, string transactionType)
        {
            this.pay = pay;
            this.rid = rid;
            root = mk(nameButton, 0);
            TreeNode inf = mk("Информация", 0);
            inf.Nodes.Add(mk("Дата: " + DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), 0));
            inf.Nodes.Add(mk("Проверка: " + transactionType + " (" + typeCl + ")", 0));
            inf.Nodes.Add(mk("Платежная система: " + pay, 0));
            inf.Nodes.Add(mk("AID: " + aid, 0));
            inf.Nodes.Add(mk("ATR: " + atr, 0));
            if (sw != null)
                inf.Nodes.Add(swNode(sw));
            root.Nodes.Add(inf);
            app = mk("Приложение " + aid, 0);
            app.Name = "Приложение";
            root.Nodes.Add(app);
            read = mk("Прочитанные теги", 0);
        }

        #region Поиск тегов (хранимые экземпляры)

        private IEnumerable<RecordTag> tags { get { return list.root.Children.Select(n => n.Value); } }

        /// <summary>
        /// Never returns an empty list: when nothing matches, orEmpty adds one new RecordTag, so
        /// callers can read [0] without checking Count. When a number has several instances, [0] is
        /// the first one stored.
        /// </summary>
        public List<RecordTag> findTag(string num)
        {
            return orEmpty(tags.Where(t => t.numTag == num));
        }

        /// <summary>
        /// Same placeholder rule; keeps only those tags found by name that have the given number.
        /// </summary>
        public List<RecordTag> findTag(string num, string name)
        {
            return orEmpty(findTagName(name).Where(t => t.numTag == num));
        }

        // Пустой список при отсутствии: OperationTransaction выбирает имя по Count
        public List<RecordTag> findTagName(string name)
        {
            return list.findTagsForName(name).Select(n => n.Value).ToList();
        }

        private static List<RecordTag> orEmpty(IEnumerable<RecordTag> l)
        {
            List<RecordTag> r = l.ToList();
            if (r.Count == 0)
                r.Add(new RecordTag());
            return r;
        }

        #endregion

        #region Добавление в список и в отчет

        /// <summary>
        /// Stores one tag without rendering it; see store for the replace rule.
        /// </summary>
        public void addList(RecordTag tag, bool replace)
        {
            store(tag, replace);
        }

        // storeTags: теги ответа заносятся в список (false - только показ, как fillingTree); replace: тег, уже бывший в списке,
        // заменяется (SELECT, GET DATA), иначе добавляется еще экземпляр (записи: повторы видны по findTag().Count);
        // listOnly: только в список, без блока команды в отчете (вызовы его не задают).
        public void addList(TreeNode<RecordTag> node, string com, string name, string sw = null, RecordTag extra = null, bool storeTags = true, bool replace = false, bool listOnly = false)
        {
            // Set before fillingTree runs, so the breakdowns it renders already see the new extra
            // tag.
            if (extra != null)
                tagD5 = extra;
            if (!listOnly)
                fillingTree(node, com, name, sw, extra);
            // Every tag of the response tree goes to store, parent before children, in the order
            // flatten yields them.
            if (storeTags)
                foreach (RecordTag t in flatten(node).ToList())
                    store(t, replace);
        }

        /// <summary>
        /// Tags without a number or with a null name are ignored, and a tag already held (compared
        /// with ==) is not added twice. With replace, the first stored tag of the same number is
        /// swapped in place and its position is kept; otherwise, or when there is none, the tag is
        /// appended. Example: the list holds 9F36 at index 3; storing another 9F36 with replace
        /// puts it at index 3, while without replace findTag("9F36").Count becomes 2 and [0] stays
        /// the older one.
        /// </summary>
        private void store(RecordTag t, bool replace)
        {
            if (t == null || string.IsNullOrEmpty(t.numTag) || t.namTag == null)
                return;
            if (t.numTag == "9F10")
                breakdown(t); // Tagging.tag задает Global.CVR / Global.CVN
            List<TreeNode<RecordTag>> l = list.root.Children;
            if (l.Exists(n => n.Value == t))
                return;
            int i = replace ? l.FindIndex(n => n.Value.numTag == t.numTag) : -1;
            if (i >= 0)
                l[i] = new TreeNode<RecordTag>(t);
            else
                l.Add(new TreeNode<RecordTag>(t));
        }

        /// <summary>
        /// Depth-first, pre-order walk that yields each non-null value; a null node yields nothing.
        /// </summary>
        private static IEnumerable<RecordTag> flatten(TreeNode<RecordTag> tn)
        {
            if (tn == null)
                yield break;
            if (tn.Value != null)
                yield return tn.Value;
            foreach (TreeNode<RecordTag> c in tn.Children)
                foreach (RecordTag t in flatten(c))
                    yield return t;
        }

        // Блок команды (команда, код ответа, ответ) без занесения тегов в список
        public void fillingTree(TreeNode<RecordTag> node, string com, string name, string sw, RecordTag extra)
        {
            if (extra != null)
                tagD5 = extra;
            // With no command and no status word, the tree is rendered straight into the named
            // section instead of a command block, and PR maps to the Processing Restriction
            // section.
            if (com == null && sw == null)
            {
                show(node, section(name == "PR" ? "Processing Restriction" : name).Nodes);
                return;
            }
            // Command block: the name node holds the command with its decoding, then the status
            // word. The block takes the status word's image when that image is not 0.
            TreeNode b = mk(name, 5);
            if (!string.IsNullOrEmpty(com))
            {
                TreeNode c = mk("Command: " + com, 5);
                TreeNode z = Tagging.tag(com, 0, sw);
                if (z != null)
                    c.Nodes.Add(z);
                b.Nodes.Add(c);
            }
            if (sw != null)
            {
                TreeNode s = swNode(sw);
                b.Nodes.Add(s);
                if (s.ImageIndex != 0)
                    setImg(b, s.ImageIndex);
            }
            // The response tags are placed under the block before the block is attached to app.
            show(node, b.Nodes);
            app.Nodes.Add(b);
        }

        public void fillingTree(string text, int imageIndex)
        {
            // This line's Name stays empty, so refreshTree never recolours it.
            app.Nodes.Add(mk(text, imageIndex));
        }

        // Шаг ODA: данные с карты, ключ, восстановленные данные и проверки
        public void fillingSert(TreeNode<RecordTag> sert, TreeNode<RecordTag> testData, string data, string key)
        {
            // The step is titled with the certificate tag's name, or with Offline Data
            // Authentication when there is none.
            RecordTag v = sert != null ? sert.Value : null;
            // Status: 1 if the certificate tag or any test tag has imInd 1, else 2 if any has 2,
            // else 0, so failure wins over warning.
            bool fail = (v != null && v.imInd == 1) || flatten(testData).Any(t => t.imInd == 1);
            bool warn = (v != null && v.imInd == 2) || flatten(testData).Any(t => t.imInd == 2);
            TreeNode n = mk(v != null && v.namTag != null ? v.namTag : "Offline Data Authentication", fail ? 1 : warn ? 2 : 0);
            if (data != null)
                n.Nodes.Add(valNode("Данные с карты", data));
            if (key != null)
                n.Nodes.Add(valNode("Ключ", key));
            show(sert, n.Nodes);
            show(testData, n.Nodes);
            // The section is created on first use, so every ODA step collects in one node in call
            // order.
            section("Offline Data Authentication").Nodes.Add(n);
        }

        public void fillingOutput(TreeNode node, string sectionName)
        {
            if (node != null)
                section(sectionName).Nodes.Add(node);
        }

        public void checkNode(string name)
        {
            // A child of app with that Name counts as present. Calling this early fixes the
            // section's position among app's children.
            if (!app.Nodes.ContainsKey(name))
            {
                TreeNode s = mk(name, 0);
                s.Name = name;
                app.Nodes.Add(s);
            }
        }

        private TreeNode section(string name)
        {
            checkNode(name);
            return app.Nodes[name];
        }

        #endregion

        #region Отображение

        /// <summary>
        /// Redraws every node recorded by show from its tag, so mask and value changes appear, then
        /// rebuilds the read-tag list. Statuses are pushed up one level at a time, sections first,
        /// then app, then root, because worst looks only at direct children. Command blocks and
        /// text lines have an empty Name and keep the image they got when built.
        /// </summary>
        public void refreshTree()
        {
            foreach (KeyValuePair<TreeNode, RecordTag> p in shown)
                setNode(p.Key, p.Value);
            read.Nodes.Clear();
            IEnumerable<RecordTag> l = sorted ? tags.OrderBy(t => t.numTag, StringComparer.Ordinal) : tags;
            foreach (RecordTag t in l.ToList())
                read.Nodes.Add(tagNode(t));
            read.Text = "Прочитанные теги (" + read.Nodes.Count + ")";
            foreach (TreeNode s in app.Nodes)
                if (s.Name != "")
                    setImg(s, worst(s));
            setImg(app, worst(app));
            setImg(root, worst(root));
        }

        public void sortTags()
        {
            sorted = true;
        }

        public void maskpan()
        {
            // Masking is switched on and the tree redrawn at once, so tags already shown are
            // masked too.
            mark = true;
            refreshTree();
        }

        private TreeNode show(TreeNode<RecordTag> tn, TreeNodeCollection into)
        {
            // Renders a response tree into the given collection and returns the created node, or
            // null. A childless node with no value and a null or unknown name is left out, but the
            // walk goes on: its children attach to the collection it would have joined.
            if (tn == null)
                return null;
            RecordTag t = tn.Value;
            TreeNode n = null;
            // без значения и без имени (код ответа, пустой ответ) - не показывается
            if (t != null && !(tn.Children.Count == 0 && string.IsNullOrEmpty(t.valTag) &&
                               (t.namTag == null || t.namTag == "Unknown" || t.namTag == "Unknown Tag Name")))
            {
                // setNode runs while the node has no children yet, so a group node first gets its
                // own imInd; the check after the loop replaces that with the worst child.
                n = tagNode(t);
                shown.Add(new KeyValuePair<TreeNode, RecordTag>(n, t));
                into.Add(n);
            }
            foreach (TreeNode<RecordTag> c in tn.Children)
                show(c, n != null ? n.Nodes : into);
            // узел-группа (RecordTag() без значения) - по худшему вложенному
            if (n != null && t.isEmpty && n.Nodes.Count > 0)
                setImg(n, worst(n));
            return n;
        }

        private TreeNode tagNode(RecordTag t)
        {
            // The node gets its text and status, then a fresh copy of the cached breakdown. It
            // also gets an error line with the tag's status when the tag is not right, not empty,
            // has a non-zero imInd and has non-blank failed text.
            TreeNode n = new TreeNode();
            setNode(n, t);
            TreeNode b = breakdown(t);
            if (b != null)
                n.Nodes.Add(b);
            if (!t.right && !t.isEmpty && t.imInd != 0 && !string.IsNullOrEmpty(t.failed) && t.failed.Trim() != "")
                n.Nodes.Add(mk("Ошибка: " + t.failed.Trim(), t.imInd));
            return n;
        }

        private void setNode(TreeNode n, RecordTag t)
        {
            string v = t.valTag;
            // 5A is masked up to its trailing F padding, and 57 up to its first D, or in full when
            // there is no D. When that part is longer than 10 characters, all but its first six
            // and last four become stars and the rest is kept. Example: 57 = 1234567890123456D2512
            // gives e = 16 and 123456******3456D2512.
            if (mark && v != null && (t.numTag == "5A" || t.numTag == "57"))
            {
                int e = t.numTag == "57" ? v.IndexOf('D') : v.TrimEnd('F').Length;
                if (e < 0)
                    e = v.Length;
                if (e > 10)
                    v = v.Substring(0, 6) + new string('*', e - 10) + v.Substring(e - 4);
            }
            string s = string.IsNullOrEmpty(t.numTag) ? t.namTag : t.numTag + " - " + t.namTag;
            // Clearing first stops an old full value from lingering once the value no longer needs
            // shortening; cut sets it again when it does.
            n.Tag = null;
            if (v != null)
                s += " : " + cut(n, v) + (string.IsNullOrEmpty(t.txtVal) ? "" : " (" + t.txtVal + ")");
            n.Text = s;
            // A group tag with children takes the worst child status; any other tag takes its own
            // imInd.
            setImg(n, t.isEmpty && n.Nodes.Count > 0 ? worst(n) : t.imInd);
        }

        // Разбор тега (Tagging), один раз на экземпляр и значение
        private TreeNode breakdown(RecordTag t)
        {
            // Null when the tag lacks a number, value or name, or when Tagging.tag returned null.
            // A copy is returned because one WinForms TreeNode can sit in only one collection, and
            // the cached node may be shown several times.
            if (string.IsNullOrEmpty(t.numTag) || string.IsNullOrEmpty(t.valTag) || t.namTag == null)
                return null;
            Tuple<string, TreeNode> c;
            if (!parsed.TryGetValue(t, out c) || c.Item1 != t.valTag)
                parsed[t] = c = Tuple.Create(t.valTag, Tagging.tag(t, pay, tagD5));
            return c.Item2 == null ? null : (TreeNode)c.Item2.Clone();
        }

        private static string cut(TreeNode n, string v)
        {
            // Example: a 300-character value shows its first 120 characters plus (...), and n.Tag
            // holds all 300.
            if (v.Length <= WIDTH)
                return v;
            n.Tag = v;
            return v.Substring(0, WIDTH) + "(...)";
        }

        private static TreeNode valNode(string label, string v)
        {
            TreeNode n = mk("", 0);
            n.Text = label + ": " + cut(n, v);
            return n;
        }

        private static TreeNode swNode(string sw)
        {
            // 9000 gives 0; a code starting with 62 or 63 gives 2 and a [Warning] prefix; anything
            // else gives 1 and [Failed], e.g. 6A82. sw must not be null.
            int i = sw == "9000" ? 0 : sw.StartsWith("62") || sw.StartsWith("63") ? 2 : 1;
            return mk((i == 1 ? "[Failed] " : i == 2 ? "[Warning] " : "") + "Код ответа: " + sw, i);
        }

        private static int worst(TreeNode n)
        {
            // Looks at direct children only: 1 as soon as one child has 1, otherwise 2 if any has
            // 2, otherwise 0, which also covers no children.
            int r = 0;
            foreach (TreeNode c in n.Nodes)
            {
                if (c.ImageIndex == 1)
                    return 1;
                if (c.ImageIndex == 2)
                    r = 2;
            }
            return r;
        }

        private static TreeNode mk(string text, int img)
        {
            // The selected image equals the normal one, so selecting a node keeps its status icon.
            return new TreeNode(text) { ImageIndex = img, SelectedImageIndex = img };
        }

        private static void setImg(TreeNode n, int img)
        {
            n.ImageIndex = n.SelectedImageIndex = img;
        }

        #endregion

        #region DOL, AFL, данные SDA

        // pdol, cdol1, cdol2, ddol (udol): значения элементов, при ask - окно правки; для pdol/cdol1/cdol2 - тег "98"
        public string returnConcatDol(string dol, bool ask, out string message)
        {
            // Returns the element values joined in DOL order. When the DOL is missing, the list is
            // empty, message holds the error and the result is empty.
            List<string> values;
            List<RecordTag> l = returnDol(dol, out values, out message);
            // The dialog gets the elements and their values; if Global.stopRun is set afterwards,
            // the result is empty and tag 98 is not built.
            if (ask && l.Count > 0)
            {
                using (EnterDol f = new EnterDol(dol.ToUpper(), l, values))
                    f.ShowDialog();
                if (Global.stopRun)
                    return "";
            }
            // повторный pdol (genAC, для лога) не затирает "98" от CDOL
            if ((dol == "cdol1" || dol == "cdol2" || (dol == "pdol" && findTag("98")[0].isEmpty)) && l.Any(t => data98.Contains(t.numTag)))
            {
                // The 98 value joins the values of the data98 elements present in this DOL, in
                // data98 order rather than DOL order, and skips absent ones. Example: a CDOL1
                // holding 9F37, 9A and 9F02 gives the 9F02 value, then 9A, then 9F37. It is stored
                // with replace, so it overwrites an earlier 98.
                string d = string.Concat(data98.Select(n => l.FirstOrDefault(t => t.numTag == n)).Where(t => t != null).Select(t => t.valTag));
                RecordTag t98 = new RecordTag(d, "Данные транзакции (9F02 9F03 9F1A 95 5F2A 9A 9C 9F37)", "b");
                t98.numTag = "98";
                t98.isNumT = true;
                addList(t98, true);
            }
            return string.Concat(l.Select(t => t.valTag));
        }

        // Элементы DOL со значениями: тег в списке (карта или уже взятый терминальный), иначе 91 = iAUD,
        // 9F37 = случайное, иначе таблица терминала (такой элемент сам заносится в список), иначе нули
        public List<RecordTag> returnDol(string dol, out List<string> values, out string err)
        {
            List<RecordTag> res = new List<RecordTag>();
            // values grows in step with the returned list, one entry per element.
            values = new List<string>();
            err = "";
            string num = dolTag(dol);
            // The DOL itself comes from the stored tags, else from the terminal table for this
            // rid.
            string d = findTag(num)[0].valTag;
            if (string.IsNullOrEmpty(d))
                d = Global.findTerm(num, rid).valTag;
            if (string.IsNullOrEmpty(d))
            {
                err = dol.ToUpper() + " (" + num + ") не найден";
                return res;
            }
            foreach (KeyValuePair<string, int> e in parseDol(d, true))
            {
                string x, f;
                // Name and format come from dictTableTEmv, or from dictTableTT when the first
                // lookup gives Unknown Tag Name; f keeps the format of the last lookup made.
                string name = Global.findNameTag(Global.dictTableTEmv, e.Key, rid, out x, out f, out x);
                if (name == "Unknown Tag Name")
                    name = Global.findNameTag(Global.dictTableTT, e.Key, rid, out x, out f, out x);
                // Element 98 is never taken from the stored list, so its value comes from the
                // terminal table. For a tag with several stored instances, the first one supplies
                // the value.
                string v = e.Key == "98" ? null : findTag(e.Key)[0].valTag;
                bool inList = !string.IsNullOrEmpty(v);
                if (!inList)
                    v = e.Key == "91" && !string.IsNullOrEmpty(iAUD) ? iAUD : e.Key == "9F37" ? random(e.Value) : Global.findTerm(e.Key, rid).valTag;
                RecordTag t = new RecordTag(fit(v ?? "", e.Value, f), name, f);
                t.numTag = e.Key;
                t.numPar = num;
                t.isNumT = true;
                t.lenTag = Global.createLen(t.valTag);
                t.intLen = e.Value.ToString();
                // Values not taken from the list are stored, so later DOLs reuse them. The 9F37
                // generated for the first DOL that needs it is the one every later DOL gets.
                if (!inList && !string.IsNullOrEmpty(v) && e.Key != "98")
                    store(t, false);
                res.Add(t);
                values.Add(t.valTag);
            }
            return res;
        }

        public List<string> returnAfl()
        {
            // Splits tag 94 into 8-hex-character entries and drops a shorter tail; null when 94 is
            // absent or empty. Example: 0801010010010300 gives 08010100 and 10010300.
            string v = findTag("94")[0].valTag;
            if (string.IsNullOrEmpty(v))
                return null;
            List<string> r = new List<string>();
            for (int i = 0; i + 8 <= v.Length; i += 8)
                r.Add(v.Substring(i, 8));
            return r;
        }

        public string returnStaDat(string tagList)
        {
            // Joins the stored values of the listed tags in list order. The list holds tag numbers
            // only, so no lengths are parsed.
            string s = "";
            foreach (KeyValuePair<string, int> e in parseDol(tagList, false))
                s += findTag(e.Key)[0].valTag;
            return s;
        }

        private static string dolTag(string dol)
        {
            // Any other string is used as the tag number itself.
            switch (dol)
            {
                case "pdol": return "9F38";
                case "cdol1": return "8C";
                case "cdol2": return "8D";
                case "ddol": return "9F49";
                case "udol": return "9F69";
                case "tdol": return "97";
                default: return dol;
            }
        }

        // Список тег(+длина) из DOL или из 9F4A
        private static List<KeyValuePair<string, int>> parseDol(string s, bool withLen)
        {
            // Tags follow the BER-TLV rule: when the low five bits of the first byte are all set,
            // more bytes follow while bit 8 is set. A length is one byte, or 81 followed by the
            // length byte. Example: 9F37049505 gives (9F37, 4) and (95, 5). An odd last character
            // is ignored.
            List<KeyValuePair<string, int>> r = new List<KeyValuePair<string, int>>();
            int i = 0;
            while (i + 2 <= s.Length)
            {
                int st = i;
                int b = hx(s, i);
                i += 2;
                if ((b & 0x1F) == 0x1F)
                {
                    do
                    {
                        b = hx(s, i);
                        i += 2;
                    } while ((b & 0x80) != 0 && i < s.Length);
                }
                string tag = Global.SubstringN(s, st, i - st);
                int len = 0;
                if (withLen)
                {
                    len = hx(s, i);
                    i += 2;
                    if (len == 0x81)
                    {
                        len = hx(s, i);
                        i += 2;
                    }
                }
                r.Add(new KeyValuePair<string, int>(tag, len));
            }
            return r;
        }

        private static int hx(string s, int i)
        {
            // Reads the two hex characters at i as a number; a negative conversion result becomes
            // 0.
            return Math.Max(0, Functions.HexStringToInt(Global.SubstringN(s, i, 2)));
        }

        // Приведение к длине DOL: n - слева нулями / обрезка слева, cn - справа F, прочие - справа нулями
        private static string fit(string v, int len, string fmt)
        {
            // Lengths are in bytes, so n counts hex characters, and only the first word of the
            // format counts (n 12 means n). Examples: n, 100, 6 bytes gives 000000000100; cn,
            // 1234, 3 bytes gives 1234FF; ans, ABCDEF, 2 bytes gives ABCD.
            int n = len * 2;
            string k = (fmt ?? "").Trim().Split(' ')[0].ToLower();
            if (k == "n")
                return v.Length > n ? v.Substring(v.Length - n) : v.PadLeft(n, '0');
            return v.Length > n ? v.Substring(0, n) : v.PadRight(n, k == "cn" ? 'F' : '0');
        }

        private static string random(int len)
        {
            // len bytes from the system cryptographic generator, returned as 2·len hex characters;
            // len 0 gives an empty string.
            byte[] b = new byte[len];
            using (RandomNumberGenerator g = RandomNumberGenerator.Create())
                g.GetBytes(b);
            return Functions.ByteArrayToHexString(b);
        }

        #endregion
    }
}
