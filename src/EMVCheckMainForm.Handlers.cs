/*
 * Connects the main form's buttons to card checks, dictionary editors, file import, report files
 * and tree search. Every check button calls runCheck with a transaction type, an interface, an
 * optional RID and a variant number. runCheck clears the per-check state, runs
 * OperationTransaction and, if that leaves a TREE, writes a SOAP report and adds its path to
 * comboBox3. Reports are read back by loadReport, which lets the formatter bind only ReportNode
 * and ReportNode[] through ReportBinder and rebuilds both tree views from the two stored roots.
 * The search box walks the tree on the selected tab, starting after the current selection and
 * wrapping around.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Soap;
using System.Windows.Forms;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        /// <summary>
        /// Проверка карты: тип транзакции, интерфейс, RID платежной системы, номер проверки
        /// </summary>
        private void runCheck(object sender, string type, string cl, string ridCheck, int num)
        {
            // The form is disabled for the whole check so no second check or editor can start;
            // DoEvents lets the disabled state paint before the blocking card work begins.
            Enabled = false;
            Application.DoEvents();
            try
            {
                // These fields are read by the transaction code, so they must be set before
                // OperationTransaction runs; sender must be a Button because its caption is stored
                // in nameButton.
                transactionType = type;
                typeCl = cl;
                rid = ridCheck;
                nameButton = ((Button)sender).Text;
                // globalNull resets Global and the per-check lists; numTreeSave is increased so
                // the report of this check gets a new file-name suffix.
                globalNull();
                numTreeSave++;
                label2.Text = "";
                label1.Text = "";
                progressBar1.Value = 0;
                tabControl3.SelectTab(0);
                treeView1.Nodes.Clear();
                myTreeView1.Nodes.Clear();
                // TREE is cleared so that a report is written below only when OperationTransaction
                // builds a new tree.
                TREE = null;
                concat = "";
                Refresh();
                // Only the exact string "Contact" selects the contact interface; any other value,
                // including "ContactLess", sets contact to false.
                cardReader.contact = typeCl == "Contact";
                OperationTransaction(num);
                if (TREE != null)
                {
                    // The report is written only after OperationTransaction returns normally; an
                    // exception there or in saveReport skips it and goes to the catch.
                    saveReport();
                }
            }
            catch (Exception error)
            {
                // The full exception text, stack trace included, is written to the log and also
                // shown to the user.
                Logs.writeLog("Unknown Error:\r\n", error.ToString());
                MessageBox.Show("Произошла неизвестная ошибка!\r\nВ папке Logs записано ее описание\r\n\r\n" + error.ToString(), "Внимание!");
            }
            // These lines follow the try/catch, so they run on success and on error alike: the
            // progress bar ends at 100 and the form is enabled again.
            progressBar1.Value = 100;
            Refresh();
            Application.DoEvents();
            Enabled = true;
        }

        /// <summary>
        /// Contact checks pass a null RID and variant 0; contactless checks pass the RID of the
        /// payment system and a variant number that the transaction code uses to choose its flow.
        /// </summary>
        private void button6_Click(object sender, EventArgs e) { runCheck(sender, "EMV", "Contact", null, 0); }
        private void button20_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "Contact", null, 0); }
        private void button19_Click(object sender, EventArgs e) { runCheck(sender, "Online", "Contact", null, 0); }
        private void button10_Click(object sender, EventArgs e) { runCheck(sender, "EMV1", "Contact", null, 0); }
        private void button23_Click(object sender, EventArgs e) { runCheck(sender, "EMV2", "Contact", null, 0); }
        private void button14_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000004", 1); }
        private void button18_Click(object sender, EventArgs e) { runCheck(sender, "Online", "ContactLess", "A000000004", 1); }
        private void button38_Click(object sender, EventArgs e) { runCheck(sender, "MagS", "ContactLess", "A000000004", 1); }
        private void button17_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000003", 1); }
        private void button15_Click(object sender, EventArgs e) { runCheck(sender, "OnlineVISA", "ContactLess", "A000000003", 2); }
        private void button16_Click(object sender, EventArgs e) { runCheck(sender, "OnlineVISA", "ContactLess", "A000000003", 3); }
        private void button30_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000658", 1); }
        private void button31_Click(object sender, EventArgs e) { runCheck(sender, "Online", "ContactLess", "A000000658", 1); }
        private void button41_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000333", 1); }
        private void button42_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000333", 1); }
        private void button43_Click(object sender, EventArgs e) { runCheck(sender, "Online", "ContactLess", "A000000333", 1); }
        private void button39_Click(object sender, EventArgs e) { runCheck(sender, "OnlineUPI", "ContactLess", "A000000333", 2); }
        private void button40_Click(object sender, EventArgs e) { runCheck(sender, "OnlineUPI", "ContactLess", "A000000333", 4); }
        private void button2_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000025", 1); }
        private void button29_Click(object sender, EventArgs e) { runCheck(sender, "Online", "ContactLess", "A000000025", 1); }
        private void button1_Click(object sender, EventArgs e) { runCheck(sender, "MAGAMEX", "ContactLess", "A000000025", 1); }
        private void button33_Click(object sender, EventArgs e) { runCheck(sender, "Offline", "ContactLess", "A000000065", 1); }
        private void button44_Click(object sender, EventArgs e) { runCheck(sender, "Online", "ContactLess", "A000000065", 1); }
        private void button24_Click(object sender, EventArgs e) { runCheck(sender, "EMV3", "Contact", null, 0); }
        private void button25_Click(object sender, EventArgs e) { runCheck(sender, "EMV4", "Contact", null, 0); }
        private void button26_Click(object sender, EventArgs e) { runCheck(sender, "EMV5", "Contact", null, 0); }
        private void button27_Click(object sender, EventArgs e) { runCheck(sender, "EMV6", "Contact", null, 0); }
        private void button28_Click(object sender, EventArgs e) { runCheck(sender, "EMV7", "Contact", null, 0); }
        private void button36_Click(object sender, EventArgs e) { runCheck(sender, "ICVV", "Contact", null, 0); }
        /// <summary>
        /// Both buttons forward to button37's handler with their own sender.
        /// </summary>
        private void button34_Click(object sender, EventArgs e) { button37_Click(sender, e); }
        private void button35_Click(object sender, EventArgs e) { button37_Click(sender, e); }

        private void checkBox1_CheckedChanged(object sender, EventArgs e)
        {
            // Copies the check box into inputDol so the check code can read the choice.
            inputDol = checkBox1.Checked;
        }

        private void button3_Click(object sender, EventArgs e)
        {
            // Each editor edits the shared Global table in place; the save lambda writes that same
            // table through SaveDict, and TableEditor rejects unsaved edits when it closes.
            new TableEditor("Публичные ключи CA", Global.dictTableKPC, () => SaveDict.savePublicKeys(Global.dictTableKPC)).ShowDialog();
        }

        private void button4_Click(object sender, EventArgs e)
        {
            new TableEditor("Приложения", Global.dictTableAL, () => SaveDict.saveAppList(Global.dictTableAL)).ShowDialog();
        }

        private void button5_Click(object sender, EventArgs e)
        {
            new TableEditor("Теги терминала", Global.dictTableTT, () => SaveDict.saveTermTags(Global.dictTableTT)).ShowDialog();
        }

        private void bOpenCrypt_Click(object sender, EventArgs e)
        {
            new CryptoSettings().ShowDialog();
        }

        /// <summary>
        /// Импорт файлов шифраторов и наборов ключей
        /// </summary>
        private void button22_Click(object sender, EventArgs e)
        {
            // Several XML files can be chosen; each is imported inside its own try, so one failing
            // file does not stop the others, and the results come in one message with one line per
            // file.
            OpenFileDialog dialog = new OpenFileDialog { Filter = "XML|*.xml", Multiselect = true, Title = "Файлы шифраторов и ключей" };
            if (dialog.ShowDialog() != DialogResult.OK) return;
            string result = "";
            foreach (string file in dialog.FileNames)
            {
                try
                {
                    result += Path.GetFileName(file) + ": " + LoadDict.import(file) + "\r\n";
                }
                catch (Exception error)
                {
                    result += Path.GetFileName(file) + ": ошибка - " + error.Message + "\r\n";
                }
            }
            MessageBox.Show(result, "Импорт");
        }

        /// <summary>
        /// Сохранение отчета проверки (дерево транзакции и прочитанные теги) в папку Reports
        /// </summary>
        private void saveReport()
        {
            // Reports are stored under the current working directory; CreateDirectory does nothing
            // when the folder already exists.
            string dir = Directory.GetCurrentDirectory() + @"\Reports";
            Directory.CreateDirectory(dir);
            // The name has the pattern yyyyMMdd_HHmmss_N.soap, where N is numTreeSave; two checks
            // finished in the same second still get different names.
            string file = dir + @"\" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + numTreeSave + ".soap";
            using (FileStream stream = File.Create(file))
            {
                // The array order is what loadReport relies on: element 0 is the transaction tree
                // root, element 1 the tree of read tags.
                new SoapFormatter().Serialize(stream, new ReportNode[] { new ReportNode(TREE.root), new ReportNode(TREE.read) });
            }
            // The path added here lets the user reopen the report from comboBox3, whose
            // SelectedIndexChanged handler loads it.
            comboBox3.Items.Add(file);
            textBox1.Enabled = true;
        }

        private void loadReport(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            {
                // The binder throws SerializationException for any type other than ReportNode and
                // ReportNode[], so such a file fails before any node is built.
                ReportNode[] report = (ReportNode[])new SoapFormatter { Binder = new ReportBinder() }.Deserialize(stream);
                // Both views are cleared so the loaded report replaces what was shown instead of
                // being added to it.
                treeView1.Nodes.Clear();
                myTreeView1.Nodes.Clear();
                treeView1.Nodes.Add(report[0].toNode());
                myTreeView1.Nodes.Add(report[1].toNode());
            }
            // Search is enabled once a tree is on screen.
            textBox1.Enabled = true;
        }

        private void button8_Click(object sender, EventArgs e)
        {
            // The dialog opens in the folder saveReport writes to; a failed load is reported in a
            // message box.
            OpenFileDialog dialog = new OpenFileDialog { Filter = "Отчет EMVCheck|*.soap", InitialDirectory = Directory.GetCurrentDirectory() + @"\Reports" };
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    loadReport(dialog.FileName);
                }
                catch (Exception error)
                {
                    MessageBox.Show("Не удалось загрузить отчет:\r\n" + error.Message, "Внимание!");
                }
            }
        }

        private void comboBox3_SelectedIndexChanged(object sender, EventArgs e)
        {
            // comboBox3.Text holds the full path that saveReport added.
            loadReport(comboBox3.Text);
        }

        /// <summary>
        /// Поиск текста в показанном дереве, со следующего за выбранным узла
        /// </summary>
        private void button45_Click(object sender, EventArgs e)
        {
            // Tab 0 shows treeView1; any other tab searches myTreeView1.
            TreeView tree = tabControl3.SelectedIndex == 0 ? (TreeView)treeView1 : myTreeView1;
            List<TreeNode> nodes = new List<TreeNode>();
            // allNodes lists nodes depth-first, each parent before its children, and this is the
            // order in which the search moves.
            allNodes(tree.Nodes, nodes);
            // IndexOf gives -1 when nothing is selected, so the search then starts at the first
            // node.
            int start = nodes.IndexOf(tree.SelectedNode) + 1;
            // The modulo wraps the scan. Example: 5 nodes with node 3 selected give start 4, and
            // nodes 4, 0, 1, 2, 3 are tested, the selected node last. With no nodes the loop does
            // not run.
            for (int i = 0; i < nodes.Count; i++)
            {
                TreeNode node = nodes[(start + i) % nodes.Count];
                // A case-insensitive substring test; empty search text never matches and ends in
                // the not-found message.
                if (textBox1.Text != "" && node.Text.IndexOf(textBox1.Text, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    tree.SelectedNode = node;
                    node.EnsureVisible();
                    tree.Focus();
                    return;
                }
            }
            MessageBox.Show("Текст \"" + textBox1.Text + "\" не найден", "Поиск");
        }

        private static void allNodes(TreeNodeCollection nodes, List<TreeNode> list)
        {
            foreach (TreeNode node in nodes)
            {
                list.Add(node);
                allNodes(node.Nodes, list);
            }
        }

        private void textBox1_TextChanged(object sender, EventArgs e)
        {
            // Dropping the selection makes a search for new text start from the top of the tree.
            treeView1.SelectedNode = null;
            myTreeView1.SelectedNode = null;
        }

        private void textBox1_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter starts the search; Handled keeps the key from reaching the text box.
            if (e.KeyChar == (char)13)
            {
                e.Handled = true;
                button45_Click(sender, e);
            }
        }

        /// <summary>
        /// Полное значение, сокращенное в дереве до "(...)"
        /// </summary>
        private void treeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            // Only nodes whose Tag is a string carry a full value; it replaces the "(...)"
            // placeholder in the node text for display.
            if (e.Node.Tag is string)
            {
                MessageBox.Show(e.Node.Text.Replace("(...)", (string)e.Node.Tag), "Значение");
            }
        }

        private void myTreeView1_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            treeView1_NodeMouseClick(sender, e);
        }

        private void button11_Click(object sender, EventArgs e)
        {
            MessageBox.Show("EMVCheck - проверка EMV карт\r\nВерсия " + Application.ProductVersion + "\r\nРедакция: " + typeBank, "О программе");
        }

        private void button32_Click(object sender, EventArgs e)
        {
            // HASPRead sets textLicenze only when the login fails, so the message is chosen after
            // the call.
            MessageBox.Show(HASPRead() ? "Лицензия действительна" : textLicenze, "Лицензия");
        }

        private void button46_Click(object sender, EventArgs e)
        {
            MessageBox.Show("Установлена версия " + Application.ProductVersion, "Обновление программы");
        }

        private void button7_Click(object sender, EventArgs e) { }
        private void button9_Click(object sender, EventArgs e) { }
        private void button12_Click(object sender, EventArgs e) { }
        private void button21_Click(object sender, EventArgs e) { }
        private void EMVCheckMainForm_KeyPress(object sender, KeyPressEventArgs e) { }
    }

    /// <summary>
    /// Типы, которые читаются из файла отчета: только узлы отчета
    /// </summary>
    class ReportBinder : SerializationBinder
    {
        /// <summary>
        /// The assembly name is ignored; after the full-name check the type is looked up in the
        /// assembly that defines ReportNode.
        /// </summary>
        public override Type BindToType(string assemblyName, string typeName)
        {
            if (typeName != typeof(ReportNode).FullName && typeName != typeof(ReportNode[]).FullName)
                throw new SerializationException("Недопустимый тип в отчете: " + typeName);
            return typeof(ReportNode).Assembly.GetType(typeName);
        }
    }

    /// <summary>
    /// Узел отчета для сохранения в файл (SoapFormatter)
    /// </summary>
    [Serializable]
    public class ReportNode
    {
        /// <summary>
        /// Plain public fields hold what SoapFormatter stores; tag keeps only string tags, any
        /// other Tag becomes null.
        /// </summary>
        public string text, name, tag;
        public int image;
        public ReportNode[] nodes;

        /// <summary>
        /// Copies a WinForms node and all its descendants recursively; nodes is never null and is
        /// empty for a leaf.
        /// </summary>
        public ReportNode(TreeNode node)
        {
            text = node.Text;
            name = node.Name;
            tag = node.Tag as string;
            image = node.ImageIndex;
            nodes = new ReportNode[node.Nodes.Count];
            for (int i = 0; i < nodes.Length; i++) nodes[i] = new ReportNode(node.Nodes[i]);
        }

        public TreeNode toNode()
        {
            // SelectedImageIndex gets the same image so the icon stays the same when the node is
            // selected.
            TreeNode node = new TreeNode(text) { Name = name, Tag = tag, ImageIndex = image, SelectedImageIndex = image };
            foreach (ReportNode n in nodes) node.Nodes.Add(n.toNode());
            return node;
        }
    }
}
