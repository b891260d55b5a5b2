/*
 * Declares the main form's controls and per-check state, draws the status icons, loads the
 * dictionaries at start and holds helpers for the check code. EMVCheckMainForm_Load gives every
 * Global table its schema, then fills the dictionaries, configures the crypto object from the
 * first encoder rows and lists the card readers. globalNull resets Global and the form's lists
 * before each check. getCrypt and hashGenAC read tags from TREE, so they need a tree filled by the
 * current check; hashGenAC also records the CDA hash result under testData and in the given TVR.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using EMVCheckKNew2018.Tree;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        private TabControl tabControl1, tabControl2, tabControl3;
        private TabPage tabPage1, tabPage2, tabPage3, tabPage4, tabPage5, tabPage6, tabPage7, tabPage8;
        private Button bOpenCrypt, button1, button2, button3, button4, button5, button6, button7, button8, button9, button10, button11, button12, button13, button14, button15, button16,
            button17, button18, button19, button20, button21, button22, button23, button24, button25, button26, button27, button28, button29, button30, button31, button32,
            button33, button34, button35, button36, button37, button38, button39, button40, button41, button42, button43, button44, button45, button46, button47;
        private GroupBox groupBox1, groupBox2, groupBox3, groupBox4, groupBox5, groupBox6, groupBox7, groupBox8, groupBox9, groupBox10, groupBox11, groupBox12, groupBox13,
            groupBox14, groupBox15, groupBox16, groupBox17;
        private ComboBox comboBox1, comboBox2, comboBox3;
        private CheckBox checkBox1, checkBox2, checkBox3;
        private RadioButton radioButton1, radioButton2, radioButton3;
        private Label label1, label2;
        private TextBox textBox1;
        private ProgressBar progressBar1;
        private Panel panel1;
        private MyTreeView treeView1, myTreeView1;

        /// <summary>Дерево текущей проверки</summary>
        public MainTree TREE;
        /// <summary>
        /// Set by runCheck from the pressed button, together with typeCl, rid and nameButton.
        /// </summary>
        public string transactionType;
        public string typeCl;
        public string rid;
        public string nameButton;
        /// <summary>
        /// Counts started checks and serves as the suffix of report file names.
        /// </summary>
        public int numTreeSave;
        public string concat = "";
        public Keys pk = new Keys();
        public RecordTag tVR, tSI, tCap, cvmR;
        public SmartCard cardReader;
        /// <summary>
        /// globalNull replaces each list with a new one rather than clearing it, so a list taken
        /// during an earlier check keeps its content.
        /// </summary>
        public List<string> aidsFromPSE = new List<string>(), aidsFromPPSE = new List<string>(), fileAids = new List<string>();
        public List<string> aidsOnPseNocard = new List<string>(), aidsOnPPseNocard = new List<string>(), aidsOnCardNoPse = new List<string>(), aidsOnCardNoPPse = new List<string>();
        public List<string> comSel = new List<string>(), comPSERead = new List<string>();
        public string comPSESel, comPPSESel;
        public TreeNode<RecordTag> outPSESel, outPPSESel;
        public List<TreeNode<RecordTag>> outPSERead = new List<TreeNode<RecordTag>>();
        public DateTime issDate, exDate;
        public int time;
        public bool inputDol;
        /// <summary>Редакция программы</summary>
        public string typeBank = "ALL";
        /// <summary>
        /// Holds the HASP error text written by HASPRead; a successful login leaves it unchanged.
        /// </summary>
        public string textLicenze;

        public EMVCheckMainForm()
        {
            InitializeComponent();
            ImageList images = new ImageList();
            // Six 16x16 icons, each a 10-pixel filled circle; the list order fixes the ImageIndex
            // values used by tree nodes: 0 green, 1 red, 2 gold, 3 and 4 gray, 5 royal blue. Nodes
            // for passed checks use 0, failures 1 and warnings 2.
            foreach (Color c in new[] { Color.Green, Color.Red, Color.Gold, Color.Gray, Color.Gray, Color.RoyalBlue })
            {
                Bitmap b = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(b))
                {
                    g.FillEllipse(new SolidBrush(c), 3, 3, 10, 10);
                }
                images.Images.Add(b);
            }
            // Both views use one ImageList, so trees loaded from a report show the same icons by
            // index.
            treeView1.ImageList = images;
            myTreeView1.ImageList = images;
        }

        private void EMVCheckMainForm_Load(object sender, EventArgs e)
        {
            // Every table first gets its schema; the LoadDict calls below then fill the tag,
            // application, key and encoder tables.
            CreateTables0.createTEMVKDataTable(Global.dictTableTEmv);
            CreateTables0.createTTDataTable(Global.dictTableTT);
            CreateTables0.createPublicKeysDataTable(Global.dictTableKPC);
            CreateTables0.createALDataTable(Global.dictTableAL);
            CreateTables0.createClearKeysDataTable(Global.dictTableKBC);
            CreateTables0.createHSMKeysDataTable(Global.dictTableHSM);
            CreateTables0.createSFKeysDataTable(Global.dictTableSF);
            CreateTables0.createHsmEncoders(Global.dictTableEnc);
            CreateTables0.createSFEncoders(Global.dictTableSFEnc);
            LoadDict.loadTagsEmv(Global.dictTableTEmv);
            LoadDict.loadTermTags(Global.dictTableTT);
            LoadDict.loadPublicKeys(Global.dictTableKPC);
            LoadDict.loadAppList(Global.dictTableAL);
            LoadDict.loadClearKeys(Global.dictTableKBC);
            LoadDict.loadEnc(Global.dictTableEnc);
            LoadDict.loadSFEnc(Global.dictTableSFEnc);
            // The crypto object is created after the encoder tables are loaded because their first
            // rows configure it.
            Global.cryptographia = new CryptoClass();
            Global.cryptographia.safeNetNow = new SafeNet("", "");
            // Only the first row of each encoder table is used; with an empty table the encoder
            // and its MAC length are not set here.
            if (Global.dictTableEnc.Rows.Count > 0)
            {
                Global.cryptographia.setDictEncNew(Global.dictTableEnc.Rows[0][0].ToString());
                Global.macLenHSM = Global.dictTableEnc.Rows[0]["MAC Len"].ToString();
            }
            if (Global.dictTableSFEnc.Rows.Count > 0)
            {
                Global.cryptographia.setDictSFEncNew(Global.dictTableSFEnc.Rows[0][0].ToString());
                Global.macLenSF = Global.dictTableSFEnc.Rows[0]["MAC Len"].ToString();
            }
            radioButton1.Checked = true;
            cardReader = new SmartCard();
            // The same reader list feeds both combo boxes; the first reader is selected only if
            // any was found.
            string[] readers = cardReader.GetReadersList();
            comboBox1.Items.AddRange(readers);
            comboBox2.Items.AddRange(readers);
            if (readers.Length > 0)
            {
                comboBox1.SelectedIndex = 0;
                comboBox2.SelectedIndex = 0;
            }
        }

        private void EMVCheckMainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The reader is closed only if the load handler has created it.
            if (cardReader != null)
            {
                cardReader.ReaderClose();
            }
        }

        /// <summary>
        /// Сброс данных перед новой проверкой
        /// </summary>
        public void globalNull()
        {
            // stopRun is cleared so the new check is not stopped at once by a flag left from the
            // previous one.
            Global.stopRun = false;
            Global.CVR = null;
            Global.CVN = null;
            Global.Counters = null;
            Global.algInd = null;
            Global.tags = new List<string>();
            Global.cryptographia.cryptoNull();
            // The parity setting is taken from checkBox2 at the start of each check, so changing
            // it mid-check has no effect.
            Global.cryptographia.bitsPar = checkBox2.Checked;
            pk = new Keys();
            aidsFromPSE = new List<string>();
            aidsFromPPSE = new List<string>();
            aidsOnPseNocard = new List<string>();
            aidsOnPPseNocard = new List<string>();
            aidsOnCardNoPse = new List<string>();
            aidsOnCardNoPPse = new List<string>();
            comSel = new List<string>();
            comPSERead = new List<string>();
            outPSERead = new List<TreeNode<RecordTag>>();
            comPSESel = comPPSESel = null;
            outPSESel = outPPSESel = null;
            // default(DateTime) marks both card dates as not yet read.
            issDate = exDate = default(DateTime);
        }

        /// <summary>
        /// Проверка ключа защиты HASP
        /// </summary>
        public bool HASPRead()
        {
            // Any status other than StatusOk counts as failure, and the status name goes into the
            // message.
            HaspStatus status = new Hasp().Login(vendorCode);
            if (status != HaspStatus.StatusOk)
            {
                textLicenze = "Не найден ключ защиты HASP (" + status + ").\r\nРабота программы невозможна.";
                return false;
            }
            return true;
        }
            /// <summary>
        /// Данные для криптограммы: данные терминала (тег 98), AIP, ATC и CVR (для VISA CVN 12 - весь IAD)
        /// </summary>
        public string getCrypt(string bit98, string tag9F10)
        {
            // Example: bit98 "A1B2", AIP (82) "5C00", ATC (9F36) "0012" and CVR "03A00000" give
            // "A1B25C00001203A00000".
            string data = bit98 + TREE.findTag("82")[0].valTag + TREE.findTag("9F36")[0].valTag;
            // For RID A000000003 with CVN "12" the whole tag9F10 value is appended instead of the
            // CVR.
            if (rid == "A000000003" && Global.CVN != null && Global.CVN.valTag == "12")
            {
                return data + tag9F10;
            }
            // Without a CVR nothing is appended after the ATC.
            return data + (Global.CVR == null ? "" : Global.CVR.valTag);
        }

        /// <summary>
        /// CDA: хеш данных транзакции (PDOL, CDOL1, CDOL2, ответ GENERATE AC без 9F4B) против Transaction Data Hash Code
        /// </summary>
        public void hashGenAC(string cdol1Data, string cdol2Data, CreateTree genAcResp, CreateTree recoveredSdad, TreeNode<RecordTag> testData, RecordTag tvr, RecordTag tsi)
        {
            string msg;
            // The hash input is PDOL data, CDOL1 data and CDOL2 data, followed by the response
            // elements in their order.
            string hashIn = TREE.returnConcatDol("pdol", false, out msg) + cdol1Data + cdol2Data;
            foreach (TreeNode<RecordTag> child in genAcResp.root.Children)
            {
                // 9F4B is left out; the hash it carries is the value being compared, taken from
                // recoveredSdad.
                if (child.Value.numTag != "9F4B")
                {
                    // Each element is appended as tag, length and value hex as held in its
                    // RecordTag.
                    hashIn += child.Value.numTag + child.Value.lenTag + child.Value.valTag;
                }
            }
            testData.AddChild(new RecordTag(hashIn, "Transaction Data Hash Input"));
            // SHA-1 over the bytes of the hex input, turned back into hex for comparison with the
            // card's value.
            string calc = Functions.ByteArrayToHexString(CryptoPublic.GetSha1(Functions.HexStringToByteArray(hashIn)));
            // If the recovered data has no such field, card is null and the comparison fails.
            string card = recoveredSdad.findForNameTag("Transaction Data Hash Code").Value?.valTag;
            RecordTag res = new RecordTag(calc, calc == card ? "Transaction Data Hash calculated:" : "[Failed] Transaction Data Hash calculated:");
            res.right = calc == card;
            // Image 0 is the green icon and 1 the red one.
            res.imInd = res.right ? 0 : 1;
            res.failed = res.right ? "" : "Hash calculated: " + calc;
            testData.AddChild(res);
            if (!res.right)
            {
                string bits = Functions.HexStringToBitString(tvr.valTag);
                // On mismatch, bit index 5 of the TVR bit string is set, byte 1 bit 3, which EMV
                // defines as CDA failed. PadLeft restores the 10-digit, 5-byte width if the
                // conversion gives fewer digits.
                tvr.valTag = Functions.BitStringToHexString(Global.SubstringN(bits, 0, 5) + "1" + Global.SubstringN(bits, 6)).PadLeft(10, '0');
            }
        }

        /// <summary>
        /// Ввод пользователем значений элементов DOL
        /// </summary>
        public void inputDols(string dolName, List<RecordTag> dol, List<string> values)
        {
            // The dialog is shown modally and disposed by the using block when it closes.
            using (EnterDol enter = new EnterDol(dolName, dol, values))
                enter.ShowDialog();
        }
    }
}
