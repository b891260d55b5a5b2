using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Data;
using EMVCheckKNew2018.Tree;
using EMVCheckKNew2018.SupportClasses;
using EMVCheckKNew2018.InfoClasses;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        public void OperationTransaction(int num)
        {

            if (typeBank == "ALL" || typeBank == "ALIF")
            {
                if (!HASPRead())
                {
                    MessageBox.Show(textLicenze, "Внимание!");
                    System.Environment.Exit(0);
                }
            }

            string s = "", s1 = "", s2 = "", s3 = "", s4 = "", MACl = null, AC = null, aplabel = null;
            selApp sa;
            List<string> Adata = null;
            string combos = "";
            if (cardReader.contact)
            {
                combos = comboBox1.Text;
            }
            else
            {
                combos = comboBox2.Text;
            }

            OperationSelect(num, combos, out sa);
            if (Global.stopRun) return;
            OperationGPO(num);
            if (Global.stopRun) return;
            string pan, pin, strScript, mac, checkMac;
            WindowButtonAdd wba;
            string pan1;
            EnterField PIN_Block;
            string command, responce, name, strtag;
            TreeNode nodeScript;
            string data = transactionType;

            switch (data)
            {
                case "ICVV":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    pan1 = TREE.findTag("57")[0].valTag;
                    if (pan1 != null)
                    {
                        WindowEnterCVV service = new WindowEnterCVV(transactionType, pan1);
                        service.Tag = this;
                        service.ShowDialog();
                        if (service.close) return;
                        if (!service.close)
                        {
                            nodeScript = null;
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
                            if (nodeScript != null)
                                TREE.root.Nodes.Add(nodeScript);
                            TREE.refreshTree();
                        }
                    }
                    else
                    {
                        TreeNode nod = new TreeNode("[Warning] Отсутствует образ дорожки №2");
                        nod.ImageIndex = 2;
                        TREE.root.Nodes.Add(nod);
                        TREE.refreshTree();
                    }
                    break;

                case "EMV1":
                    operationVerify();
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                case "EMV2":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationODA(sa, num);
                    if (Global.stopRun) return;
                    operationVerify();
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                case "EMV3":
                    PIN_Block = new EnterField(null, "data");
                    PIN_Block.ShowDialog();
                    if (Global.stopRun) return;
                    name = PIN_Block.newName.ToUpper();
                    if (name.Length < 4)
                        name = name.PadLeft(4, '0');
                    responce = "";
                    strtag = "";
                    strScript = cardReader.GetData(name, out responce, out strtag);
                    Logs.writeLog("GETDATA", strtag, responce, strScript, Tagging.tag(strtag, 45, responce));
                    CreateTree mt = null;

                    if (responce == "9000")
                    {
                        switch (rid)
                        {
                            case "A000000003":
                                DataTable tagVISA = TagsVisa.getTableVisa();
                                mt = new CreateTree(strScript, rid, tagVISA);
                                TREE.addList(mt.root, strtag, "GETDATA", responce, null, true, true, false);
                                break;
                            case "A000000658":
                                DataTable tagMIR = TagsMIR.getTableMIR();
                                mt = new CreateTree(strScript, rid, tagMIR);
                                TREE.addList(mt.root, strtag, "GETDATA", responce, null, true, true, false);
                                break;
                            default:
                                RecordTag tgg = new RecordTag(strScript, rid, null, Global.dictTableTEmv, false, out pan);
                                TreeNode<RecordTag> root1 = new TreeNode<RecordTag>(tgg);
                                TREE.addList(root1, strtag, "GETDATA", responce, null, true, true, false);
                                break;
                        }
                    }
                    else
                    {
                        TreeNode node = new TreeNode("Get Data " + name);
                        TreeNode node1 = new TreeNode("Command: " + strtag);
                        node1.ImageIndex = 5;
                        TreeNode nz = Tagging.tag(strtag, 0, responce);
                        node1.Nodes.Add(nz);
                        node.Nodes.Add(node1);
                        node1 = new TreeNode("[Failed] Код ответа: " + responce);
                        node1.ImageIndex = 1;
                        node.Nodes.Add(node1);
                        TREE.root.Nodes[1].Nodes.Add(node);

                    }
                    if (Global.stopRun) return;
                    TREE.refreshTree();
                    break;

                case "EMV4":

                    InputDate newDate = new InputDate("Введите PIN (4-12 цифр)");
                    newDate.Tag = this;
                    newDate.ShowDialog();
                    if (Global.stopRun) return;
                    pin = newDate.text;

                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out Adata, out MACl, out aplabel);
                    if (Global.stopRun) return;
                    s = "";
                    s1 = "";
                    s2 = "";
                    mac = "";
                    s3 = "";
                    s4 = "";
                    s = TREE.findTag("5A")[0].valTag;
                    s1 = TREE.findTag("5F34")[0].valTag;
                    s2 = TREE.findTag("9F36")[0].valTag;
                    s3 = TREE.findTag("9F37")[0].valTag;
                    if (s == null || s == "")
                        s = Global.SubstringN(TREE.findTag("57")[0].valTag, 0, TREE.findTag("57")[0].valTag.IndexOf('D'));
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        strScript = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000658":
                                strScript = "2" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(LENM, 'F');
                                break;

                            case "A000000003":
                            case "A000000025":
                            case "A000000029":
                            case "A000000333":
                                strScript = "0" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(LENM, 'F');
                                break;
                        }
                        mac = Global.cryptographia.calculateEncPin(s, s1, s2, MACl, Global.dictTableKBC, strScript, out strScript, out responce, out nodeScript);
                        if (nodeScript != null)
                            TREE.fillingOutput(nodeScript, "Script");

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
                                    checkMac = strScript + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                    break;

                                case "A000000658":
                                    checkMac = "87" + Global.createLen("01" + strScript) + "01" + strScript + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                        Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                    break;
                            }
                            strScript = cardReader.ChangePin(checkMac, rid, out responce, out name);
                            Logs.writeLog("CHANGEPIN", name, responce, strScript, Tagging.tag(name, 45, responce));
                            RecordTag tgg1 = new RecordTag();
                            tgg1.numTag = responce;
                            tgg1.imInd = 0;
                            TreeNode<RecordTag> root2 = new TreeNode<RecordTag>(tgg1);
                            TREE.fillingTree(root2, name, "CHANGEPIN", responce, null);
                        }
                        else
                            TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    }
                    else
                    {
                        if (radioButton2.Checked)
                        {
                            Global.cryptographia.typeKeys = "hsm";
                            mac = Global.cryptographia.calculateEncPin(s, s1, s2, MACl, Global.dictTableHSM, pin, out strScript, out responce, out nodeScript);
                            if (nodeScript != null)
                                TREE.fillingOutput(nodeScript, "Script");
                            if (mac != null && mac != "")
                            {
                                s4 = "";
                                switch (rid)
                                {
                                    case "A000000004":
                                    case "A000000003":
                                    case "A000000333":
                                        s4 = Global.SubstringN(mac, 16) + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                        break;

                                    case "A000000658":
                                        s4 = "87" + Global.createLen("01" + Global.SubstringN(mac, 16)) + "01" + Global.SubstringN(mac, 16) + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                            Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                        break;
                                }
                                strScript = cardReader.ChangePin(s4, rid, out responce, out name);
                                Logs.writeLog("CHANGEPIN", name, responce, strScript, Tagging.tag(name, 45, responce));
                                RecordTag tgg1 = new RecordTag();
                                tgg1.numTag = responce;
                                tgg1.imInd = 0;
                                TreeNode<RecordTag> root3 = new TreeNode<RecordTag>(tgg1);
                                TREE.fillingTree(root3, name, "CHANGEPIN", responce, null);
                            }
                            else
                                TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                        }
                        else
                        {
                            if (radioButton3.Checked)
                            {
                                Global.cryptographia.typeKeys = "sf";

                                command = "";
                                switch (rid)
                                {
                                    case "A000000004":
                                    case "A000000658":
                                        command = "2" + Global.SubstringN(Functions.IntToHexString(pin.Length), 1) + pin.PadRight(LENM, 'F');
                                        break;

                                    default:
                                        MessageBox.Show("Скрипт для данной платежной системы временно не поддерживается");
                                        Global.stopRun = true;
                                        return;
                                }
                                mac = Global.cryptographia.calculateEncPin(s, s1, s2, MACl, Global.dictTableSF, command, out command, out responce, out nodeScript);
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                                if (mac != null && mac != "")
                                {
                                    s4 = "";
                                    switch (rid)
                                    {
                                        case "A000000004":
                                            s4 = command + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                            break;

                                        case "A000000658":
                                            s4 = "87" + Global.createLen("01" + command) + "01" + command + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                                Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                            break;

                                        default:
                                            MessageBox.Show("Скрипт для данной платежной системы временно не поддерживается");
                                            Global.stopRun = true;
                                            return;
                                    }
                                    strScript = cardReader.ChangePin(s4, rid, out responce, out name);
                                    Logs.writeLog("CHANGEPIN", name, responce, strScript, Tagging.tag(name, 45, responce));
                                    RecordTag tgg1 = new RecordTag();
                                    tgg1.numTag = responce;
                                    tgg1.imInd = 0;
                                    TreeNode<RecordTag> root4 = new TreeNode<RecordTag>(tgg1);
                                    TREE.fillingTree(root4, name, "CHANGEPIN", responce, null);
                                }
                                else
                                    TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                            }
                        }
                    }
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                case "EMV5":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out Adata, out MACl, out aplabel);
                    if (Global.stopRun) return;
                    s = "";
                    s1 = "";
                    s2 = "";
                    mac = "";
                    s = TREE.findTag("5A")[0].valTag;
                    s1 = TREE.findTag("5F34")[0].valTag;
                    s2 = TREE.findTag("9F36")[0].valTag;
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                mac = Global.cryptographia.calculateMac("84240000", s, s1, s2, MACl, null, Global.dictTableKBC, "", out nodeScript);
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                                break;

                            case "A000000658":

                                mac = Global.cryptographia.calculateMac("8C240000", s, s1, s2, MACl, null, Global.dictTableKBC, "", out nodeScript);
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
                                    mac = Global.cryptographia.calculateMac("84240000", s, s1, s2, MACl, null, Global.dictTableHSM, "", out nodeScript);
                                    if (nodeScript != null)
                                        TREE.fillingOutput(nodeScript, "Script");
                                    break;

                                case "A000000658":
                                    mac = Global.cryptographia.calculateMac("8C240000", s, s1, s2, MACl, null, Global.dictTableHSM, "", out nodeScript);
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

                                        mac = Global.cryptographia.calculateMac("84240000", s, s1, s2, MACl, null, Global.dictTableSF, "", out nodeScript);
                                        if (nodeScript != null)
                                            TREE.fillingOutput(nodeScript, "Script");
                                        break;

                                    case "A000000658":
                                        mac = Global.cryptographia.calculateMac("8C240000", s, s1, s2, MACl, null, Global.dictTableSF, "", out nodeScript);
                                        if (nodeScript != null)
                                            TREE.fillingOutput(nodeScript, "Script");
                                        break;
                                }
                            }
                        }
                    }
                    if (mac != null && mac != "")
                    {
                        s4 = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                s4 = Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;

                            case "A000000658":

                                s4 = "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                    Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;
                        }
                        s3 = cardReader.UnblockPin(s4, rid, out responce, out name);
                        Logs.writeLog("UNBLOCKPIN", name, responce, s3, Tagging.tag(name, 45, responce));
                        RecordTag tgg1 = new RecordTag();
                        tgg1.numTag = responce;
                        tgg1.imInd = 0;
                        TreeNode<RecordTag> root5 = new TreeNode<RecordTag>(tgg1);
                        TREE.fillingTree(root5, name, "UNBLOCKPIN", responce, null);
                    }
                    else
                        TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    if (Global.stopRun) return;
                    TREE.refreshTree();

                    break;

                case "EMV6":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out Adata, out MACl, out aplabel);
                    if (Global.stopRun) return;
                    wba = new WindowButtonAdd("putd", null);
                    wba.ShowDialog();
                    if (Global.stopRun) return;
                    pan = (wba.tag as List<string>)[0];
                    pan1 = (wba.tag as List<string>)[1];
                    s = "";
                    s1 = "";
                    s2 = "";
                    mac = "";
                    s = TREE.findTag("5A")[0].valTag;
                    s1 = TREE.findTag("5F34")[0].valTag;
                    s2 = TREE.findTag("9F36")[0].valTag;
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        nodeScript = null;
                        switch (rid)
                        {
                            case "A000000004":
                                mac = Global.cryptographia.calculateMac("84DA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableKBC, pan1,
                                    out nodeScript);
                                break;

                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                mac = Global.cryptographia.calculateMac("04DA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableKBC, pan1,
                                    out nodeScript);
                                break;

                            case "A000000658":
                                mac = Global.cryptographia.calculateMac("0CDA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableKBC, pan1,
                                    out nodeScript);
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
                                    mac = Global.cryptographia.calculateMac("84DA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableHSM, pan1, out nodeScript);
                                    break;

                                case "A000000003":
                                case "A000000333":
                                case "A000000025":
                                case "A000000029":
                                    mac = Global.cryptographia.calculateMac("04DA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableHSM, pan1, out nodeScript);
                                    break;

                                case "A000000658":
                                    mac = Global.cryptographia.calculateMac("0CDA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableHSM, pan1, out nodeScript);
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
                                        mac = Global.cryptographia.calculateMac("84DA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableSF, pan1, out nodeScript);
                                        break;

                                    case "A000000003":
                                    case "A000000333":
                                    case "A000000025":
                                    case "A000000029":
                                        mac = Global.cryptographia.calculateMac("04DA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableSF, pan1, out nodeScript);
                                        break;

                                    case "A000000658":
                                        mac = Global.cryptographia.calculateMac("0CDA" + pan.PadLeft(4, '0'), s, s1, s2, MACl, null, Global.dictTableSF, pan1, out nodeScript);
                                        break;
                                }
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                            }
                        }
                    }
                    if (mac != null && mac != "")
                    {
                        s4 = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":
                            case "A000000025":
                            case "A000000029":

                                s4 = pan1 + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;

                            case "A000000658":

                                s4 = "81" + Global.createLen(pan1) + pan1 + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                   Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;
                        }
                        s3 = cardReader.PutData(pan, s4, out responce, out name);
                        Logs.writeLog("PUTDATA", name, responce, s3, Tagging.tag(name, 45, responce));
                        RecordTag tgg1 = new RecordTag();
                        tgg1.numTag = responce;
                        tgg1.imInd = 0;
                        TreeNode<RecordTag> root6 = new TreeNode<RecordTag>(tgg1);
                        TREE.fillingTree(root6, name, "PUTDATA", responce, null);
                    }
                    else
                        TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    if (Global.stopRun) return;
                    TREE.refreshTree();
                    break;
                case "EMV7":
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    OperationAC(sa, out Adata, out MACl, out aplabel);
                    if (Global.stopRun) return;
                    wba = new WindowButtonAdd("updr", null);
                    wba.ShowDialog();
                    if (Global.stopRun) return;
                    command = ((wba.tag as List<string>)[0] as string).PadLeft(2, '0') + ((wba.tag as List<string>)[1] as string).PadLeft(2, '0');
                    pan1 = (wba.tag as List<string>)[2] as string;
                    s = "";
                    s1 = "";
                    s2 = "";
                    mac = "";
                    s = TREE.findTag("5A")[0].valTag;
                    s1 = TREE.findTag("5F34")[0].valTag;
                    s2 = TREE.findTag("9F36")[0].valTag;
                    if (radioButton1.Checked)
                    {
                        Global.cryptographia.typeKeys = "clear";
                        nodeScript = null;
                        switch (rid)
                        {
                            case "A000000004":
                                mac = Global.cryptographia.calculateMac("84DC" + command, s, s1, s2, MACl, null, Global.dictTableKBC, pan1, out nodeScript);
                                break;

                            case "A000000003":
                            case "A000000333":
                                mac = Global.cryptographia.calculateMac("04DC" + command, s, s1, s2, MACl, null, Global.dictTableKBC, pan1, out nodeScript);
                                break;

                            case "A000000658":
                                mac = Global.cryptographia.calculateMac("0CDC" + command, s, s1, s2, MACl, null, Global.dictTableKBC, pan1, out nodeScript);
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
                                    mac = Global.cryptographia.calculateMac("84DC" + command, s, s1, s2, MACl, null, Global.dictTableHSM, pan1, out nodeScript);
                                    break;

                                case "A000000003":
                                case "A000000333":
                                    mac = Global.cryptographia.calculateMac("04DC" + command, s, s1, s2, MACl, null, Global.dictTableHSM, pan1, out nodeScript);
                                    break;

                                case "A000000658":
                                    mac = Global.cryptographia.calculateMac("0CDC" + command, s, s1, s2, MACl, null, Global.dictTableHSM, pan1, out nodeScript);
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
                                        mac = Global.cryptographia.calculateMac("84DC" + command, s, s1, s2, MACl, null, Global.dictTableSF, pan1, out nodeScript);
                                        break;

                                    case "A000000003":
                                    case "A000000333":
                                        mac = Global.cryptographia.calculateMac("04DC" + command, s, s1, s2, MACl, null, Global.dictTableSF, pan1, out nodeScript);
                                        break;

                                    case "A000000658":
                                        mac = Global.cryptographia.calculateMac("0CDC" + command, s, s1, s2, MACl, null, Global.dictTableSF, pan1, out nodeScript);
                                        break;
                                }
                                if (nodeScript != null)
                                    TREE.fillingOutput(nodeScript, "Script");
                            }
                        }
                    }
                    if (mac != null && mac != "")
                    {
                        s4 = "";
                        switch (rid)
                        {
                            case "A000000004":
                            case "A000000003":
                            case "A000000333":

                                s4 = pan1 + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;

                            case "A000000658":

                                s4 = "81" + Global.createLen(pan1) + pan1 + "8E" + Global.cryptographia.keySet.macLen.PadLeft(2, '0') +
                                   Global.SubstringN(mac, 0, 2 * Convert.ToInt32(Global.cryptographia.keySet.macLen));
                                break;
                        }
                        pin = cardReader.UpdateRecord(command, s4, out responce, out name);
                        Logs.writeLog("UPDATERECORD", name, responce, pin, Tagging.tag(name, 45, responce));
                        RecordTag tgg1 = new RecordTag();
                        tgg1.numTag = responce;
                        tgg1.imInd = 0;
                        TreeNode<RecordTag> root7 = new TreeNode<RecordTag>(tgg1);
                        TREE.fillingTree(root7, name, "UPDATERECORD", responce, null);
                    }
                    else
                        TREE.fillingTree("Произошла ошибка при вычислениии MAC", 1);
                    if (Global.stopRun) return;
                    TREE.refreshTree();
                    break;
                default:
                    OperationRR(sa);
                    if (Global.stopRun) return;
                    AC = null;
                    if (transactionType == "OnlineVISA" || transactionType == "OnlineUPI")
                    {
                        string cryptogram;
                        if (TREE.findTagName("TC or ARQC").Count > 0)
                            cryptogram = TREE.findTagName("TC or ARQC")[0].valTag;
                        else if (TREE.findTagName("Application Cryptogram (AC)").Count > 0)
                            cryptogram = TREE.findTagName("Application Cryptogram (AC)")[0].valTag;
                        else
                        {
                            Global.stopRun = true;
                            return;
                        }
                        CryptKeysAC1(cryptogram, out AC, TREE.findTag("9F10", "Issuer Application Data")[0].valTag, out nodeScript);
                        if (nodeScript != null)
                            TREE.fillingOutput(nodeScript, "Start Transaction");
                    }
                    if (transactionType != "MagS")
                        OperationODA(sa, num);
                    if (Global.stopRun) return;
                    if (transactionType != "MagS")
                        OperationOpt();
                    if (Global.stopRun) return;
                    if (transactionType != "MagS")
                    {
                        OperationAC(sa, out Adata, out MACl, out aplabel);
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
                        dCVVCheck();
                        if (Global.stopRun) return;
                    }
                    TREE.sortTags();
                    TREE.refreshTree();
                    myTreeView1.Nodes.Add(TREE.read);
                    break;
            }
            if (TREE.mark == true)
                TREE.maskpan();
            TREE.refreshTree();
        }
    }
}
