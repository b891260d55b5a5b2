/*
 * Runs one card operation against the reader the user has chosen. The operation is picked by the
 * form field transactionType. Every operation starts the same way: an optional licence check, then
 * application selection and GPO. After that it branches into a test. The tests are a CVV check,
 * offline verification, GET DATA, and issuer-script commands (PIN change, PIN unblock, PUT DATA,
 * UPDATE RECORD), whose MAC and enciphered data come from Global.cryptographia. All other types
 * run a full transaction flow. Each step reports failure by setting the shared Global.stopRun
 * flag, which the method checks after every step and then leaves early. Results go into the shared
 * TREE structure, which the later steps also read card tags from, so the order of steps matters.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;
using EMVCheckKNew2018.Tree;
using EMVCheckKNew2018.InfoClasses;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        /// <summary>
        /// num is handed unchanged to OperationSelect and OperationODA. Which branch runs depends
        /// on transactionType, rid, typeBank, the reader type and the three key-source radio
        /// buttons. The method returns nothing; its output is the nodes it adds to TREE and the log
        /// entries it writes.
        /// </summary>
        public void OperationTransaction(int num)
        {

            // The licence check only runs for the "ALL" and "ALIF" values of typeBank. If HASPRead
            // fails, the message is shown and the whole process ends with exit code 0, not just
            // this operation.
            if (typeBank == "ALL" || typeBank == "ALIF")
            {
                if (!HASPRead())
                {
                    MessageBox.Show(textLicenze, "Внимание!");
                    System.Environment.Exit(0);
                }
            }

            // These hold card values and cryptogram outputs shared across the branches. crypt1,
            // crypt2 and iAUD start as null, and only the steps that produce them fill them in.
            string pan = "", psn = "", atc = "", s3 = "", scriptData = "", crypt1 = null, iAUD = null, crypt2 = null;
            selApp sa;
            List<string> tagsMC = null;
            string readerName = "";
            // A contact reader takes its name from comboBox1. Any other reader takes it from
            // comboBox2.
            if (cardReader.contact)
            {
                readerName = comboBox1.Text;
            }
            else
            {
                readerName = comboBox2.Text;
            }

            // SELECT must run before GPO, and both must run before any branch, because the
            // branches read tags that these steps place in TREE. sa, the selected application, is
            // passed on to the read-record, ODA and AC steps.
            OperationSelect(num, readerName, out sa);
            if (Global.stopRun) return;
            OperationGPO(num);
            if (Global.stopRun) return;
            string p1p2, pin, strScript, mac, checkMac;
            WindowButtonAdd wba;
            string value;
            EnterField tagDialog;
            string command, sw, name, com;
            TreeNode nodeScript;
            // Each case checks Global.stopRun after every step that can fail. If the flag is set,
            // it returns at once, so the final PAN masking and refresh at the bottom are skipped
            // as well.
            switch (transactionType)
            {
                // CVV test: it reads the records so that tag 57 is in TREE, then lets the user
                // check a CVV built from the track 2 image.
                case "ICVV":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    // Tag 57 holds the track 2 equivalent data. The dialog below gets its raw
                    // value so it can split it into PAN, expiry date and service code.
                    value = TREE.findTag("57")[0].valTag;
                    if (value != null)
                    {
                        // service.close is set when the user cancels, and then the case returns
                        // without adding anything to the tree.
                        WindowEnterCVV service = new WindowEnterCVV(transactionType, value);
                        service.Tag = this;
                        service.ShowDialog();
                        if (service.close) return;
                        if (!service.close)
                        {
                            nodeScript = null;
                            // The three radio buttons choose the key source for this run.
                            // radioButton1 uses clear keys from dictTableKBC, radioButton2 uses
                            // the HSM through dictTableHSM, and radioButton3 sets the "sf" key
                            // type. typeKeys is set before each call so that Global.cryptographia
                            // works in the matching mode.
                            if (radioButton1.Checked)
                            {
                                Global.cryptographia.typeKeys = "clear";
                                Global.cryptographia.checkCVV(transactionType, service.pan.Text, service.date.Text, service.service.Text, service.cvv.Text, Global.dictTableKBC, out checkMac, out nodeScript);

                            }
                            else
                            {
                                if (radioButton2.Checked)
                                {
                                    Global.cryptographia.typeKeys = "hsm";
                                    Global.cryptographia.checkCVV(transactionType, service.pan.Text, service.date.Text, service.service.Text, service.cvv.Text, Global.dictTableHSM, out checkMac, out nodeScript);

                                }
                                else
                                {
                                    if (radioButton3.Checked)
                                    {
                                        Global.cryptographia.typeKeys = "sf";
                                    }
                                }
                            }
                            // checkCVV may return no node, so the tree only gets a result node
                            // when one was produced. The tree is refreshed in both cases.
                            if (nodeScript != null)
                                TREE.root.Nodes.Add(nodeScript);
                            TREE.refreshTree();
                        }
                    }
                    else
                    {
                        // If there is no track 2 image, a warning node with image index 2 is added
                        // in place of a CVV check.
                        TreeNode nod = new TreeNode("[Warning] Отсутствует образ дорожки №2");
                        nod.ImageIndex = 2;
                        TREE.root.Nodes.Add(nod);
                        TREE.refreshTree();
                    }
                    break;

                // Verification only, with no record reading first. It relies on whatever TREE
                // already holds after SELECT and GPO.
                case "EMV1":
                    operationVerify();
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                // Reads the records, then runs offline data authentication and verification in
                // that order. ODA needs the certificates and data that OperationRR places in TREE.
                case "EMV2":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationODA(sa, num);
                    if (Global.stopRun) return;
                    operationVerify();
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                // GET DATA for a tag the user types. If the dialog sets stopRun, the case ends
                // before any command is sent.
                case "EMV3":
                    tagDialog = new EnterField(null, "data");
                    tagDialog.ShowDialog();
                    if (Global.stopRun) return;
                    // The tag is upper-cased and left-padded to four hex digits, so that it fills
                    // both P1 and P2. For example, "c1" becomes "00C1", while "9F17" stays as it
                    // is.
                    name = tagDialog.newName.ToUpper();
                    if (name.Length < 4)
                        name = name.PadLeft(4, '0');
                    sw = "";
                    com = "";
                    // GetData returns the response data and gives back the status word and the
                    // command it sent. All three are logged with the tagged command before the
                    // result is judged.
                    strScript = cardReader.GetData(name, out sw, out com);
                    Logs.writeLog("GETDATA", com, sw, strScript, Tagging.tag(com, 45, sw));
                    CreateTree mt = null;

                    // Only status 9000 counts as success. Any other status word produces a failure
                    // node that shows the command and the code.
                    if (sw == "9000")
                    {
                        // The RID chooses which tag dictionary parses the response. A000000003
                        // uses the table from TagsVisa and A000000658 uses the table from TagsMIR;
                        // each builds a CreateTree from it.
                        switch (rid)
                        {
                            case "A000000003":
                                DataTable tagVISA = TagsVisa.getTableVisa();
                                mt = new CreateTree(strScript, rid, tagVISA);
                                TREE.addList(mt.root, com, "GETDATA", sw, null, true, true, false);
                                break;
                            case "A000000658":
                                DataTable tagMIR = TagsMIR.getTableMIR();
                                mt = new CreateTree(strScript, rid, tagMIR);
                                TREE.addList(mt.root, com, "GETDATA", sw, null, true, true, false);
                                break;
                            // Any other RID is parsed as one RecordTag against the general EMV tag
                            // table and wrapped as a single-root tree. The p1p2 value it gives
                            // back is not used in this case.
                            default:
                                RecordTag getDataTag = new RecordTag(strScript, rid, null, Global.dictTableTEmv, false, out p1p2);
                                TreeNode<RecordTag> root1 = new TreeNode<RecordTag>(getDataTag);
                                TREE.addList(root1, com, "GETDATA", sw, null, true, true, false);
                                break;
                        }
                    }
                    else
                    {
                        // The failure node has a "Get Data <tag>" parent with two children: the
                        // command (image 5, with its tagged breakdown) and the failing status word
                        // (image 1).
                        TreeNode node = new TreeNode("Get Data " + name);
                        TreeNode node1 = new TreeNode("Command: " + com);
                        node1.ImageIndex = 5;
                        TreeNode nz = Tagging.tag(com, 0, sw);
                        node1.Nodes.Add(nz);
                        node.Nodes.Add(node1);
                        node1 = new TreeNode("[Failed] Код ответа: " + sw);
                        node1.ImageIndex = 1;
                        node.Nodes.Add(node1);
                        // Failed GET DATA nodes go under the second child of the tree root, not
                        // through addList as the successful ones do.
                        TREE.root.Nodes[1].Nodes.Add(node);

                    }
                    if (Global.stopRun) return;
                    TREE.refreshTree();
                    break;

                // PIN change through an issuer script. It asks for the PIN first, then reads the
                // records and generates an AC. That gives the card values and the first cryptogram
                // (crypt1) from which the script keys and MAC are derived.
                case "EMV4":

                    // The prompt asks for 4 to 12 digits, but the PIN text is used as typed. The
                    // format checks below only pad it.
                    InputDate pinDialog = new InputDate("Введите PIN (4-12 цифр)");
                    pinDialog.Tag = this;
                    pinDialog.ShowDialog();
                    if (Global.stopRun) return;
                    pin = pinDialog.text;

                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out tagsMC, out crypt1, out crypt2);
                    if (Global.stopRun) return;
                    pan = "";
                    psn = "";
                    atc = "";
                    mac = "";
                    s3 = "";
                    scriptData = "";
                    // These are the PAN (5A), PAN sequence number (5F34), ATC (9F36) and
                    // unpredictable number (9F37). They must be read after OperationAC so that
                    // TREE already holds the values from this transaction.
                    pan = TREE.findTag("5A")[0].valTag;
                    psn = TREE.findTag("5F34")[0].valTag;
                    atc = TREE.findTag("9F36")[0].valTag;
                    s3 = TREE.findTag("9F37")[0].valTag;
                    // If the card has no tag 5A, the PAN is taken from track 2 up to the 'D' field
                    // separator. For example, 1234567890123456D2512... gives 1234567890123456.
                    if (pan == null || pan == "")
                        pan = Global.SubstringN(TREE.findTag("57")[0].valTag, 0, TREE.findTag("57")[0].valTag.IndexOf('D'));
                    // Clear-key path: the plain PIN block is built here and then enciphered and
                    // MACed with dictTableKBC.
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        strScript = "";
                        // The PIN block is 16 hex digits: a control digit, one length digit taken
                        // from the hex form of pin.Length, and the PIN padded with F to 14 digits.
                        // With length digit 4, PIN 1234 gives 241234FFFFFFFFFF under control digit
                        // 2, and 041234FFFFFFFFFF under control digit 0. For any RID not listed
                        // here, strScript stays empty.
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000658":
                                strScript = "2" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(14, 'F');
                                break;

                            case "A000000003":
                            case "A000000025":
                            case "A000000029":
                            case "A000000333":
                                strScript = "0" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(14, 'F');
                                break;
                        }
                        // calculateEncPin takes the plain block and returns the MAC. Through its
                        // out parameter it replaces strScript with the enciphered block, and it
                        // also fills sw and nodeScript. nodeScript shows the key derivation steps
                        // under the "Script" section.
                        mac = Global.cryptographia.calculateEncPin(pan, psn, atc, crypt1, Global.dictTableKBC, strScript, out strScript, out sw, out nodeScript);
                        if (nodeScript != null)
                            TREE.fillingOutput(nodeScript, "Script");

                        // An empty or null MAC means the calculation failed. In that case no
                        // command goes to the card, and an error node with image 1 is added.
                        if (mac != null && mac != "")
                        {
                            checkMac = "";
                            switch (rid)
                            {
                                case "A000000004":
                                case "A000000003":
                                case "A000000025":
                                case "A000000029":
                                case "A000000333":
                                    // For these RIDs the command data is the enciphered block
                                    // followed by the MAC, cut to keySet.macLen bytes. For
                                    // example, a macLen of "4" keeps the first 8 hex digits.
                                    checkMac = strScript + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                    break;

                                case "A000000658":
                                    // For RID A000000658 the data is wrapped in ISO 7816-4
                                    // secure-messaging TLVs. Tag 87 carries a leading 01 byte plus
                                    // the enciphered block, with a length from createLen. Tag 8E
                                    // carries the cut MAC, with macLen left-padded to two digits
                                    // as its length byte.
                                    checkMac = "87" + Global.createLen("01" + strScript) + "01" + strScript + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                        Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                    break;
                            }
                            // ChangePin builds and sends the command from the data and the RID. It
                            // returns the response and gives back the status word and the sent
                            // command in name, which is why name is logged as the command.
                            strScript = cardReader.ChangePin(checkMac, rid, out sw, out name);
                            Logs.writeLog("CHANGEPIN", name, sw, strScript, Tagging.tag(name, 45, sw));
                            // The result node only records the status word (image index 0).
                            // fillingTree attaches it with the command text under "CHANGEPIN".
                            RecordTag swTag = new RecordTag();
                            swTag.numTag = sw;
                            swTag.imInd = 0;
                            TreeNode<RecordTag> root2 = new TreeNode<RecordTag>(swTag);
                            TREE.fillingTree(root2, name, "CHANGEPIN", sw, null);
                        }
                        else
                            TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    }
                    else
                    {
                        // HSM path: the raw PIN is passed, not a built block, so forming the block
                        // is left to calculateEncPin with dictTableHSM.
                        if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            mac = Global.cryptographia.calculateEncPin(pan, psn, atc, crypt1, Global.dictTableHSM, pin, out strScript, out sw, out nodeScript);
                            if (nodeScript != null)
                                TREE.fillingOutput(nodeScript, "Script");
                            if (mac != null && mac != "")
                            {
                                scriptData = "";
                                switch (rid)
                                {
                                    case "A000000004":
                                    case "A000000003":
                                    case "A000000333":
                                        // Here the returned mac string carries two parts. The hex
                                        // digits from position 16 on are used as the enciphered
                                        // PIN data, and the first 2×macLen digits as the MAC. For
                                        // RIDs other than those listed, scriptData stays empty.
                                        scriptData = Global.SubstringN(mac, 16) + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                        break;

                                    case "A000000658":
                                        // The same 87/8E secure-messaging layout as the clear-key
                                        // path, with the enciphered part cut out of mac from
                                        // position 16.
                                        scriptData = "87" + Global.createLen("01" + Global.SubstringN(mac, 16)) + "01" + Global.SubstringN(mac, 16) + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                            Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                        break;
                                }
                                strScript = cardReader.ChangePin(scriptData, rid, out sw, out name);
                                Logs.writeLog("CHANGEPIN", name, sw, strScript, Tagging.tag(name, 45, sw));
                                RecordTag swTag = new RecordTag();
                                swTag.numTag = sw;
                                swTag.imInd = 0;
                                TreeNode<RecordTag> root3 = new TreeNode<RecordTag>(swTag);
                                TREE.fillingTree(root3, name, "CHANGEPIN", sw, null);
                            }
                            else
                                TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                        }
                        else
                        {
                            // "sf" path: only RIDs A000000004 and A000000658 are handled. Any
                            // other RID shows a message, sets stopRun and returns before any
                            // command is sent.
                            if (radioButton3.Checked)
                            {
                                Global.cryptographia.typeKeys = "sf";

                                command = "";
                                switch (rid)
                                {
                                    case "A000000004":
                                    case "A000000658":
                                        command = "2" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(14, 'F');
                                        break;

                                    default:
                                        MessageBox.Show("Скрипт для данной платежной системы временно не поддерживается");
                                        Global.stopRun = true;
                                        return;
                                }
                                // command is used both as the input block and, through the out
                                // parameter, as the enciphered result, so after this call it no
                                // longer holds the plain PIN block.
                                mac = Global.cryptographia.calculateEncPin(pan, psn, atc, crypt1, Global.dictTableSF, command, out command, out sw, out nodeScript);
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                                if (mac != null && mac != "")
                                {
                                    scriptData = "";
                                    // The RID is checked again when the script data is built.
                                    // A000000003, which the clear-key path accepts, is not among
                                    // the cases here, and it leads to the same message and stop.
                                    switch (rid)
                                    {
                                        case "A000000004":
                                            scriptData = command + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                            break;

                                        case "A000000658":
                                            scriptData = "87" + Global.createLen("01" + command) + "01" + command + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                                Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                            break;

                                        default:
                                            MessageBox.Show("Скрипт для данной платежной системы временно не поддерживается");
                                            Global.stopRun = true;
                                            return;
                                    }
                                    strScript = cardReader.ChangePin(scriptData, rid, out sw, out name);
                                    Logs.writeLog("CHANGEPIN", name, sw, strScript, Tagging.tag(name, 45, sw));
                                    RecordTag swTag = new RecordTag();
                                    swTag.numTag = sw;
                                    swTag.imInd = 0;
                                    TreeNode<RecordTag> root4 = new TreeNode<RecordTag>(swTag);
                                    TREE.fillingTree(root4, name, "CHANGEPIN", sw, null);
                                }
                                else
                                    TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                            }
                        }
                    }
                    // Nothing in the EMV4 branches sets stopRun after the command is sent, so this
                    // check only catches a flag set by the called helpers.
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                // PIN unblock through an issuer script. Like PIN change it needs OperationAC
                // first, for crypt1 and the current ATC, but it sends no PIN data, only a MAC.
                case "EMV5":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out tagsMC, out crypt1, out crypt2);
                    if (Global.stopRun) return;
                    pan = "";
                    psn = "";
                    atc = "";
                    mac = "";
                    // Unlike PIN change, there is no fallback to track 2 when tag 5A is missing.
                    pan = TREE.findTag("5A")[0].valTag;
                    psn = TREE.findTag("5F34")[0].valTag;
                    atc = TREE.findTag("9F36")[0].valTag;
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        // The MAC is computed over a command header that depends on the RID.
                        // A000000658 uses class 8C, and the other listed RIDs use 84, both with
                        // instruction 24 and P1 P2 00 00. The data argument is empty because
                        // unblock has no data field. A RID not listed leaves mac empty, which
                        // leads to the error node below.
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                // Each key source goes through the same calculateMac call. Only
                                // the key dictionary changes: dictTableKBC, dictTableHSM or
                                // dictTableSF.
                                mac = Global.cryptographia.calculateMac("84240000", pan, psn, atc, crypt1, null, Global.dictTableKBC, "", out nodeScript);
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                                break;

                            case "A000000658":

                                mac = Global.cryptographia.calculateMac("8C240000", pan, psn, atc, crypt1, null, Global.dictTableKBC, "", out nodeScript);
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                                break;
                        }
                    }
                    else
                    {
                        if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            switch (rid)
                            {
                                case "A000000004":
                                case "A000000003":
                                case "A000000333":
                                case "A000000025":
                                case "A000000029":
                                    mac = Global.cryptographia.calculateMac("84240000", pan, psn, atc, crypt1, null, Global.dictTableHSM, "", out nodeScript);
                                    if (nodeScript != null)
                                        TREE.fillingOutput(nodeScript, "Script");
                                    break;

                                case "A000000658":
                                    mac = Global.cryptographia.calculateMac("8C240000", pan, psn, atc, crypt1, null, Global.dictTableHSM, "", out nodeScript);
                                    if (nodeScript != null)
                                        TREE.fillingOutput(nodeScript, "Script");
                                    break;
                            }
                        }
                        else
                        {
                            if (radioButton3.Checked)
                            {
                                Global.cryptographia.typeKeys = "sf";
                                switch (rid)
                                {
                                    case "A000000004":
                                    case "A000000003":
                                    case "A000000333":
                                    case "A000000025":
                                    case "A000000029":

                                        mac = Global.cryptographia.calculateMac("84240000", pan, psn, atc, crypt1, null, Global.dictTableSF, "", out nodeScript);
                                        if (nodeScript != null)
                                            TREE.fillingOutput(nodeScript, "Script");
                                        break;

                                    case "A000000658":
                                        mac = Global.cryptographia.calculateMac("8C240000", pan, psn, atc, crypt1, null, Global.dictTableSF, "", out nodeScript);
                                        if (nodeScript != null)
                                            TREE.fillingOutput(nodeScript, "Script");
                                        break;
                                }
                            }
                        }
                    }
                    // The script is only sent when a MAC was produced. Otherwise an error node is
                    // added in its place.
                    if (mac != null && mac != "")
                    {
                        scriptData = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                // For these RIDs the command data is just the MAC, cut to macLen
                                // bytes.
                                scriptData = Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;

                            case "A000000658":

                                // For A000000658 the MAC is wrapped in tag 8E, with macLen
                                // left-padded to two digits as its length byte. For example,
                                // macLen "8" gives 8E08 followed by 16 hex digits.
                                scriptData = "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                    Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;
                        }
                        // The response is stored in s3, reusing the unpredictable-number variable,
                        // which is not read again in this case.
                        s3 = cardReader.UnblockPin(scriptData, rid, out sw, out name);
                        Logs.writeLog("UNBLOCKPIN", name, sw, s3, Tagging.tag(name, 45, sw));
                        RecordTag swTag = new RecordTag();
                        swTag.numTag = sw;
                        swTag.imInd = 0;
                        TreeNode<RecordTag> root5 = new TreeNode<RecordTag>(swTag);
                        TREE.fillingTree(root5, name, "UNBLOCKPIN", sw, null);
                    }
                    else
                        TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                // PUT DATA through an issuer script. The user gives P1P2 and the new value after
                // OperationAC has supplied crypt1 and the ATC that the MAC needs.
                case "EMV6":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out tagsMC, out crypt1, out crypt2);
                    if (Global.stopRun) return;
                    // The "putd" dialog returns its inputs in tag as a list of strings. Entry 0 is
                    // P1P2 and entry 1 is the value in hex.
                    wba = new WindowButtonAdd("putd", null);
                    wba.ShowDialog();
                    if (Global.stopRun) return;
                    p1p2 = (wba.tag as List<string>)[0];
                    value = (wba.tag as List<string>)[1];
                    pan = "";
                    psn = "";
                    atc = "";
                    mac = "";
                    pan = TREE.findTag("5A")[0].valTag;
                    psn = TREE.findTag("5F34")[0].valTag;
                    atc = TREE.findTag("9F36")[0].valTag;
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        nodeScript = null;
                        // The MAC header is class plus instruction DA plus P1P2 padded to four
                        // digits. A000000004 uses class 84, A000000658 uses 0C, and the other
                        // listed RIDs use 04. The new value is passed as the MAC data, so the card
                        // checks a MAC that covers both header and value. nodeScript is reset
                        // first so that an unlisted RID does not leave a stale node to be output.
                        switch (rid)
                        {
                            case "A000000004":
                                mac = Global.cryptographia.calculateMac("84DA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableKBC, value,
                                    out nodeScript);
                                break;

                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                mac = Global.cryptographia.calculateMac("04DA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableKBC, value,
                                    out nodeScript);
                                break;

                            case "A000000658":
                                mac = Global.cryptographia.calculateMac("0CDA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableKBC, value,
                                    out nodeScript);
                                break;
                        }
                        if (nodeScript != null)
                            TREE.fillingOutput(nodeScript, "Script");
                    }
                    else
                    {
                        // The HSM and "sf" branches use the same headers as the clear-key branch
                        // and differ only in the key dictionary.
                        if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            nodeScript = null;
                            switch (rid)
                            {
                                case "A000000004":
                                    mac = Global.cryptographia.calculateMac("84DA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableHSM, value, out nodeScript);
                                    break;

                                case "A000000003":
                                case "A000000333":
                                case "A000000025":
                                case "A000000029":
                                    mac = Global.cryptographia.calculateMac("04DA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableHSM, value, out nodeScript);
                                    break;

                                case "A000000658":
                                    mac = Global.cryptographia.calculateMac("0CDA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableHSM, value, out nodeScript);
                                    break;
                            }
                            if (nodeScript != null)
                                TREE.fillingOutput(nodeScript, "Script");
                        }
                        else
                        {
                            if (radioButton3.Checked)
                            {
                                Global.cryptographia.typeKeys = "sf";
                                nodeScript = null;
                                switch (rid)
                                {
                                    case "A000000004":
                                        mac = Global.cryptographia.calculateMac("84DA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableSF, value, out nodeScript);
                                        break;

                                    case "A000000003":
                                    case "A000000333":
                                    case "A000000025":
                                    case "A000000029":
                                        mac = Global.cryptographia.calculateMac("04DA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableSF, value, out nodeScript);
                                        break;

                                    case "A000000658":
                                        mac = Global.cryptographia.calculateMac("0CDA" + p1p2.PadLeft(4, '0'), pan, psn, atc, crypt1, null, Global.dictTableSF, value, out nodeScript);
                                        break;
                                }
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                            }
                        }
                    }
                    // Without a MAC no PUT DATA is sent, and the error node is shown in its place.
                    if (mac != null && mac != "")
                    {
                        scriptData = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                // For these RIDs the data field is the plain value followed by the
                                // cut MAC.
                                scriptData = value + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;

                            case "A000000658":

                                // For A000000658 the value goes in a tag 81 plain-data TLV, and
                                // the MAC in a tag 8E TLV, each with its own length field.
                                scriptData = "81" + Global.createLen(value) + value + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                   Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;
                        }
                        // PutData gets the unpadded p1p2 from the dialog, while the MAC used the
                        // padded form. name gives back the command actually sent, for the log and
                        // the tree.
                        s3 = cardReader.PutData(p1p2, scriptData, out sw, out name);
                        Logs.writeLog("PUTDATA", name, sw, s3, Tagging.tag(name, 45, sw));
                        RecordTag swTag = new RecordTag();
                        swTag.numTag = sw;
                        swTag.imInd = 0;
                        TreeNode<RecordTag> root6 = new TreeNode<RecordTag>(swTag);
                        TREE.fillingTree(root6, name, "PUTDATA", sw, null);
                    }
                    else
                        TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    if (Global.stopRun) return;
                    TREE.refreshTree();
                    break;
                // UPDATE RECORD through an issuer script. The layout is the same as PUT DATA, but
                // with instruction DC and a two-part header.
                case "EMV7":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out tagsMC, out crypt1, out crypt2);
                    if (Global.stopRun) return;
                    wba = new WindowButtonAdd("updr", null);
                    wba.ShowDialog();
                    if (Global.stopRun) return;
                    // The "updr" dialog gives three entries. The first two are each left-padded to
                    // two hex digits and joined into the four-digit P1P2, for example "1" and "C"
                    // give "010C". The third is the record value.
                    command = (wba.tag as List<string>)[0].PadLeft(2, '0') + (wba.tag as List<string>)[1].PadLeft(2, '0');
                    value = (wba.tag as List<string>)[2];
                    pan = "";
                    psn = "";
                    atc = "";
                    mac = "";
                    pan = TREE.findTag("5A")[0].valTag;
                    psn = TREE.findTag("5F34")[0].valTag;
                    atc = TREE.findTag("9F36")[0].valTag;
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        nodeScript = null;
                        // Only A000000004 (class 84), A000000003 and A000000333 (class 04) and
                        // A000000658 (class 0C) are handled here. A000000025 and A000000029, which
                        // PUT DATA accepts, leave mac empty and end in the error node.
                        switch (rid)
                        {
                            case "A000000004":
                                mac = Global.cryptographia.calculateMac("84DC" + command, pan, psn, atc, crypt1, null, Global.dictTableKBC, value, out nodeScript);
                                break;

                            case "A000000003":
                            case "A000000333":
                                mac = Global.cryptographia.calculateMac("04DC" + command, pan, psn, atc, crypt1, null, Global.dictTableKBC, value, out nodeScript);
                                break;

                            case "A000000658":
                                mac = Global.cryptographia.calculateMac("0CDC" + command, pan, psn, atc, crypt1, null, Global.dictTableKBC, value, out nodeScript);
                                break;
                        }
                        if (nodeScript != null)
                            TREE.fillingOutput(nodeScript, "Script");
                    }
                    else
                    {
                        if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            nodeScript = null;
                            switch (rid)
                            {
                                case "A000000004":
                                    mac = Global.cryptographia.calculateMac("84DC" + command, pan, psn, atc, crypt1, null, Global.dictTableHSM, value, out nodeScript);
                                    break;

                                case "A000000003":
                                case "A000000333":
                                    mac = Global.cryptographia.calculateMac("04DC" + command, pan, psn, atc, crypt1, null, Global.dictTableHSM, value, out nodeScript);
                                    break;

                                case "A000000658":
                                    mac = Global.cryptographia.calculateMac("0CDC" + command, pan, psn, atc, crypt1, null, Global.dictTableHSM, value, out nodeScript);
                                    break;
                            }
                            if (nodeScript != null)
                                TREE.fillingOutput(nodeScript, "Script");
                        }
                        else
                        {
                            if (radioButton3.Checked)
                            {
                                Global.cryptographia.typeKeys = "sf";
                                nodeScript = null;
                                switch (rid)
                                {
                                    case "A000000004":
                                        mac = Global.cryptographia.calculateMac("84DC" + command, pan, psn, atc, crypt1, null, Global.dictTableSF, value, out nodeScript);
                                        break;

                                    case "A000000003":
                                    case "A000000333":
                                        mac = Global.cryptographia.calculateMac("04DC" + command, pan, psn, atc, crypt1, null, Global.dictTableSF, value, out nodeScript);
                                        break;

                                    case "A000000658":
                                        mac = Global.cryptographia.calculateMac("0CDC" + command, pan, psn, atc, crypt1, null, Global.dictTableSF, value, out nodeScript);
                                        break;
                                }
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                            }
                        }
                    }
                    // The script data uses the same layouts as PUT DATA: value plus MAC, or 81 and
                    // 8E TLVs for A000000658.
                    if (mac != null && mac != "")
                    {
                        scriptData = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":

                                scriptData = value + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;

                            case "A000000658":

                                scriptData = "81" + Global.createLen(value) + value + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                   Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;
                        }
                        // The card's response is stored in pin, which is free by this point
                        // because UPDATE RECORD uses no PIN.
                        pin = cardReader.UpdateRecord(command, scriptData, out sw, out name);
                        Logs.writeLog("UPDATERECORD", name, sw, pin, Tagging.tag(name, 45, sw));
                        RecordTag swTag = new RecordTag();
                        swTag.numTag = sw;
                        swTag.imInd = 0;
                        TreeNode<RecordTag> root7 = new TreeNode<RecordTag>(swTag);
                        TREE.fillingTree(root7, name, "UPDATERECORD", sw, null);
                    }
                    else
                        TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    if (Global.stopRun) return;
                    TREE.refreshTree();
                    break;
                // Every other transactionType runs the full flow: read records, an optional
                // online-key step, ODA, further processing and AC. "MagS" alone replaces the chip
                // steps with a dCVV check.
                default:
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    iAUD = null;
                    // For the two online types, the cryptogram comes from the tree under whichever
                    // name it was parsed with. With tag 9F10 it goes into CryptKeysAC1, which
                    // gives back the issuer authentication data in iAUD and a node for the tree.
                    if (transactionType == "OnlineVISA" || transactionType == "OnlineUPI")
                    {
                        string cryptogram;
                        // "TC or ARQC" is tried first and "Application Cryptogram (AC)" second, so
                        // if both are present the first name wins.
                        if (TREE.findTagName("TC or ARQC").Count > 0)
                            cryptogram = TREE.findTagName("TC or ARQC")[0].valTag;
                        else if (TREE.findTagName("Application Cryptogram (AC)").Count > 0)
                            cryptogram = TREE.findTagName("Application Cryptogram (AC)")[0].valTag;
                        else
                        {
                            // Without a cryptogram, the flow stops silently: stopRun is set and
                            // nothing is added to the tree.
                            Global.stopRun = true;
                            return;
                        }
                        CryptKeysAC1(cryptogram, out iAUD, TREE.findTag("9F10", "Issuer Application Data")[0].valTag, out nodeScript);
                        if (nodeScript != null)
                            TREE.fillingOutput(nodeScript, "Start Transaction");
                    }
                    // Each chip step is guarded on "MagS" separately. The stopRun checks between
                    // them still run for "MagS", where they only catch a flag set earlier.
                    if (transactionType != "MagS")
                        OperationODA(sa, num);
                    if (Global.stopRun) return;
                    if (transactionType != "MagS")
                        OperationOpt();
                    if (Global.stopRun) return;
                    if (transactionType != "MagS")
                    {
                        OperationAC(sa, out tagsMC, out crypt1, out crypt2);
                        // If AC processing stops the run, the tags gathered so far are still
                        // sorted, refreshed and shown through TREE.read before returning. The
                        // earlier stop points return without doing this.
                        if (Global.stopRun)
                        {
                            TREE.sortTags();
                            TREE.refreshTree();
                            myTreeView1.Nodes.Add(TREE.read);
                            return;
                        }
                    }
                    else
                    {
                        // For "MagS" the only check after reading records is the dCVV check.
                        dCVVCheck();
                        if (Global.stopRun) return;
                    }
                    // Tags are sorted before the refresh, and the read section is added to
                    // myTreeView1. The other cases only refresh TREE and never add TREE.read here.
                    TREE.sortTags();
                    TREE.refreshTree();
                    myTreeView1.Nodes.Add(TREE.read);
                    break;
            }
            // When TREE.mark is set, PANs in the tree are masked after any case that got this far.
            // Cases that returned early on stopRun leave the PAN unmasked.
            if (TREE.mark == true)
                TREE.maskpan();
            // This refresh runs for every case that reaches the end, so the masking above appears
            // in the view.
            TREE.refreshTree();
        }
    }
}
