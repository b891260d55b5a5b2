/*
 * Holds the state for one cryptogram calculation: the current encoder and safeNetNow connection,
 * the chosen key set, and cached outputs. The setDict methods pick a configuration by name from
 * Global tables and load its keys. calculateCrypt builds a TreeNode report and, while keySet is
 * null, calls enterKeySet, which finds keys by PAN and lets the user change the choice in a
 * ChooseApp dialog. cryptoNull clears this state, so the next calculation asks for a key set
 * again. calcPanPsn and decimalize derive the PAN/PSN input, and createTag formats report lines
 * using the shared pad field.
 */
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    class CryptoClassNew
    {
        // Текущий шифровальщик
        public Encoder encoderNow;
        /// <summary>
        /// Replaced by setDictSFEncNew, and rebuilt from its own address and port by cryptoNull.
        /// </summary>
        public SafeNet safeNetNow;
        // Оутпут для одиночного подсчета
        public string calcCrypt1, calcCrypt2;

        // Ключи
        public Tree.ClearKeyNow keySet;
        // полученные значения
        public string rid;
        // out значчения КЭШов
        KeySet KEYAC, KEYMAC, KEYENC;
        // Padding
        public int pad = 40;
        /// <summary>
        /// Base label width for createTag, which lowers it while building a node and restores it
        /// before returning.
        /// </summary>
        public bool bitsPar;


        public CryptoClassNew()
        {
            calcCrypt1 = null;
            calcCrypt2 = null;
            KEYAC = new KeySet();
            KEYMAC = new KeySet();
            KEYENC = new KeySet();
            keySet = null;
            rid = null;
        }

        /// <summary>
        /// Uses the first row of Global.dictTableEnc whose column 0 equals name; if no row matches,
        /// encoderNow is left unchanged and no keys are loaded.
        /// </summary>
        public void setDictEncNew(string name)
        {
            foreach (DataRow r in Global.dictTableEnc.Rows)
            {
                if (r[0].ToString() == name)
                {
                    encoderNow = new Encoder(r[0].ToString(), r[1].ToString(), r[2].ToString(), r[3].ToString(), r[4].ToString(), r[5].ToString(),
                        r[6].ToString(), r[7].ToString(), r[8].ToString(), r[9].ToString(), r[10].ToString(), r[11].ToString(), r[12].ToString(), r[13].ToString(), r[14].ToString());
                    // The name passed here is read through Global.cryptographia, not through this
                    // instance.
                    LoadDict.loadHSMKeys(Global.dictTableHSM, Global.cryptographia.encoderNow.name);
                    return;
                }
            }
        }

        /// <summary>
        /// Same lookup as setDictEncNew, but over Global.dictTableSFEnc, with seven columns passed
        /// to the constructor.
        /// </summary>
        public void setDictSFEncNew(string name)
        {
            foreach (DataRow r in Global.dictTableSFEnc.Rows)
            {
                if (r[0].ToString() == name)
                {
                    safeNetNow = new SafeNet(r[0].ToString(), r[1].ToString(), r[2].ToString(), r[3].ToString(), r[4].ToString(), r[5].ToString(), r[6].ToString());
                    LoadDict.loadSFKeys(Global.dictTableSF, Global.cryptographia.safeNetNow.name);
                    return;
                }
            }
        }


        /// <summary>
        /// Needs safeNetNow to be set. Setting keySet to null makes the next calculateCrypt call
        /// run enterKeySet again.
        /// </summary>
        public void cryptoNull()
        {
            safeNetNow.stream = null;
            // The address and port are read before the assignment, so the new object reuses the
            // old endpoint.
            safeNetNow = new SafeNet(Global.cryptographia.safeNetNow.adress, Global.cryptographia.safeNetNow.port);
            calcCrypt1 = null;
            calcCrypt2 = null;
            KEYAC = new KeySet();
            KEYMAC = new KeySet();
            KEYENC = new KeySet();
            rid = null;
            keySet = null;
        }

        /// <summary>
        /// Two passes: all decimal digits in their order, then each of A to F in its order, mapped
        /// to 0 to 5. For "1A2B" the result is "12" + "01" = "1201". Other characters, including
        /// lowercase letters, are dropped.
        /// </summary>
        private string decimalize(string des)
        {
            string res = "";
            for (int i = 0; i < des.Length; i++)
            {
                if (des[i] == '0' || des[i] == '1' || des[i] == '2' || des[i] == '3' || des[i] == '4' ||
                    des[i] == '5' || des[i] == '6' || des[i] == '7' || des[i] == '8' || des[i] == '9')
                {
                    res += des[i];
                }
            }
            for (int i = 0; i < des.Length; i++)
            {
                if (des[i] == 'A')
                {
                    res += "0";
                }
                if (des[i] == 'B')
                {
                    res += "1";
                }
                if (des[i] == 'C')
                {
                    res += "2";
                }
                if (des[i] == 'D')
                {
                    res += "3";
                }
                if (des[i] == 'E')
                {
                    res += "4";
                }
                if (des[i] == 'F')
                {
                    res += "5";
                }
            }
            return res;
        }

        /// <summary>
        /// Returns the derived input, and also sets keySet.option to "A" when the PAN is 16 digits
        /// or fewer. mkKey is always null on return.
        /// </summary>
        private string calcPanPsn(string pan, string psn,
            // Выходящие переменные для главного окна программы
            out string mkKey, out string dataPP, out string sha1, out string sha2)
        {
            string rval;
            string buff = "";
            // Выходные переменные - первый слева - ключ, вторым передается Argdata, 2 и 3 SHA-1info и Inter process info

            mkKey = null;
            dataPP = null;
            sha1 = null;
            sha2 = null;


            // Удаляем приписку FFFFF в конце номера карты
            foreach (char r in pan)
            {
                // Cuts the PAN at its first letter A to F and keeps the prefix. For example,
                // "4000123412341234FFF" becomes "4000123412341234". A PAN with no letters is kept
                // whole.
                if (r == 'A' || r == 'B' || r == 'C' || r == 'D' || r == 'E' || r == 'F')
                {
                    pan = buff;
                    break;
                }
                buff += r;
            }

            // Конец удаления!
            while (pan[pan.Length - 1] == 'F')
            {
                pan = Global.SubstringN(pan, 0, pan.Length - 1);
            }

            if (pan.Length <= 16)
            {
                keySet.option = "A";
            }

            if (psn == null || psn == "")
            {
                psn = "00";
            }

            rval = pan + psn;
            dataPP = rval;

            // An option other than "A" or "B" returns pan + psn unchanged.
            switch (keySet.option)
            {
                case "A":
                    // Отрезается с конца, если длина больше 16

                    if (rval.Length > 16)
                    {
                        // Keeps the rightmost 16 characters. For example, PAN "1234567890123456" +
                        // PSN "01" (18 characters) gives "3456789012345601".
                        rval = Global.SubstringN(rval, rval.Length - 16, 16);
                    }

                    //Добавляется 0 слева если длина меньше 16
                    if (rval.Length < 16)
                    {
                        rval = rval.PadLeft(16, '0');
                    }
                    dataPP = rval;

                    break;
                case "B":
                    //Добавляется 0 слева если длина нечетная
                    if (rval.Length % 2 != 0)
                    {
                        // HexStringToByteArray needs an even count of hex digits, so one leading
                        // zero is added.
                        rval = "0" + rval;
                        dataPP = rval;
                    }

                    // SHA-1 gives 20 bytes, so 40 hex characters. decimalize keeps all 40, and the
                    // first 16 are used.
                    rval = EMWCheckKNew2018.Functions.ByteArrayToHexString(CryptoPublic.GetSha1(EMWCheckKNew2018.Functions.HexStringToByteArray(rval)));
                    sha1 = rval;
                    rval = Global.SubstringN(decimalize(rval), 0, 16);
                    sha2 = rval;

                    break;

            }
            return rval;
        }


        /// <summary>
        /// Adds a "Данные" node holding data to outTree. It returns null when Global.stopRun is set
        /// after key selection; otherwise it returns an empty string, with iAUD also empty.
        /// </summary>
        public string calculateCrypt(string typeKeys, string type, string pan, string psn, string atc, string un, DataTable table, string data, string crypt, out string iAUD, out TreeNode outTree)
        {
            outTree = new TreeNode("Подсчет криптограммы");

            string rval = "";
            iAUD = "";
            TreeNode nodeData;

            nodeData = createTag("Данные", data, true);
            outTree.Nodes.Add(nodeData);

            // The key set is chosen once and then reused until cryptoNull clears it.
            if (keySet == null)
            {
                enterKeySet(typeKeys, pan, table);
            }

            if (Global.stopRun)
            {
                return null;
            }


            return rval;
        }

        /// <summary>
        /// typeKeys must be "clear", "hsm" or "sf". Any other value leaves keySet as it was, and
        /// index 0 is offered as the default.
        /// </summary>
        private void enterKeySet(string typeKeys, string pan, DataTable table)
        {
            int index = 0;

            // Ищем ID ключевого набора по PAN

            if (typeKeys == "clear")
            {
                keySet = Global.findKey(pan, out index);
                // Each key source has its own MAC length, taken from the matching Global setting.
                keySet.macLen = Global.macLen;
            }
            else if (typeKeys == "hsm")
            {
                keySet = Global.findKeyHSM(pan, out index);
                keySet.macLen = Global.macLenHSM;
            }
            else if (typeKeys == "sf")
            {
                keySet = Global.findKeySF(pan, out index);
                keySet.macLen = Global.macLenSF;
            }

            List<string> listKeySets = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                // Column 1 of each row gives the names shown in the dialog. index preselects the
                // set that was found by PAN.
                listKeySets.Add(row[1].ToString());
            }

            ChooseApp chooseApp = new ChooseApp(listKeySets, index);
            // Tag gives the dialog access to this instance.
            chooseApp.Tag = this;

            chooseApp.ShowDialog();
            chooseApp.Dispose();

            if (Global.stopRun)
            {
                return;
            }

            // Loads the keys again only when the user picked a different entry, this time by
            // position instead of by PAN.
            if (index != chooseApp.n)
            {
                index = chooseApp.n;

                if (typeKeys == "clear")
                {
                    keySet = Global.findKey(index);
                    keySet.macLen = Global.macLen;
                }
                else if (typeKeys == "hsm")
                {
                    keySet = Global.findKeyHSM(index);
                    keySet.macLen = Global.macLenHSM;
                }
                else if (typeKeys == "sf")
                {
                    keySet = Global.findKeySF(index);
                    keySet.macLen = Global.macLenSF;
                }
            }
        }

        // ВЫРАВНИВАНИЕ ФОРМАТА

        private TreeNode createTag(string name, string str, bool flag)
        {
            // The two -2 steps are undone by the matching +2 steps, so pad returns to its starting
            // value. Single-line labels use pad - 2, and chunk lines use pad - 4.
            pad -= 2;
            TreeNode node = new TreeNode(name);
            string hex = str;
            // ДЛЯ ВЫРАВНИВАНИЯ: "".PadRight(pad, ' ') 
            // Заполняем дочерние обьекты TreeVIew до какого то условия

            if ((hex.Length > 32) && (name != "Ключ ZPK"))
            {
                pad -= 2;
                while (hex != "")
                {
                    if (hex.Length > 32)
                    {
                        if (flag)
                        {
                            TreeNode child = new TreeNode(" ".PadRight(pad, ' ') + ": " + Global.addSpaceToHex(Global.SubstringN(hex, 0, 32)));
                            hex = Global.SubstringN(hex, 32);
                            node.Nodes.Add(child);
                        }
                        else
                        {
                            TreeNode child = new TreeNode(" ".PadRight(pad, ' ') + ": " + Global.SubstringN(hex, 0, 32));
                            hex = Global.SubstringN(hex, 32);
                            node.Nodes.Add(child);
                        }
                    }
                    else
                    {
                        if (flag)
                        {
                            TreeNode child = new TreeNode(" ".PadRight(pad, ' ') + ": " + Global.addSpaceToHex(hex));
                            node.Nodes.Add(child);
                            hex = "";
                        }
                        else
                        {
                            TreeNode child = new TreeNode(" ".PadRight(pad, ' ') + ": " + hex);
                            node.Nodes.Add(child);
                            hex = "";
                        }
                    }
                }
                pad += 2;
            }
            else
            {
                // The single-line form shows hex as given, whatever flag is.
                node = new TreeNode(name.PadRight(pad, ' ') + ": " + hex);
            }
            pad += 2;



            return node;
        }
    }
}
