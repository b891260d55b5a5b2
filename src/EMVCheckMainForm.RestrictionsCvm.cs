/*
 * Applies three EMV terminal steps to the TVR and TSI held as hex RecordTags: a check for missing
 * card data, processing restrictions and cardholder verification. Each method turns the hex values
 * into bit strings, sets single positions by splicing with SubstringN, and writes hex back padded
 * to 10 digits for the TVR and 4 for the TSI. All three read tags from TREE through
 * findTag(...)[0], and infprocRes also reads terminal values through Global.findTerm, so TREE must
 * hold the current card data before any of them runs. infprocRes adds explanatory nodes under
 * "Приложение"/"Processing Restriction"; cardVer fills the CVM Results tag cvmR.
 */
namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Sets TVR byte 1 bit 6 (ICC data missing in EMV) when tags needed by the card's AIP are
        /// empty; command receives the text of the last GET DATA sent, or "" when none was sent.
        /// </summary>
        public void verifyDataMissing(SmartCard cardReader, EMVCheckKNew2018.Tree.RecordTag tvr, EMVCheckKNew2018.Tree.RecordTag tsi, out string command)
        {
            command = "";
            // One character per bit; index = 8 × (byte − 1) + (8 − bit). Example: index 2 is byte
            // 1 bit 6, index 11 is byte 2 bit 5.
            string tvrBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tvr.valTag);
            string tsiBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tsi.valTag);
            
            // findTag is indexed at [0] with no count check, so each tag is expected to exist in
            // TREE as a record, possibly with isEmpty set.
            EMVCheckKNew2018.Tree.RecordTag t9F14 = TREE.findTag("9F14")[0];
            EMVCheckKNew2018.Tree.RecordTag t9F23 = TREE.findTag("9F23")[0];
            // AIP byte 1 positions used below, per EMV: index 1 (bit 7) SDA, index 2 (bit 6) DDA,
            // index 3 (bit 5) cardholder verification, index 7 (bit 1) CDA.
            string aipBitString = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);
            
            // When both 9F14 and 9F23 are present, the ATC 9F36 is fetched from the card with GET
            // DATA and its tree record is overwritten with the result.
            if (!t9F14.isEmpty && !t9F23.isEmpty)
            {
                EMVCheckKNew2018.Tree.RecordTag t9f36 = TREE.findTag("9F36")[0];
                string sw;
                t9f36.valTag = cardReader.GetData("9F36", out sw, out command);
            }
            EMVCheckKNew2018.Tree.RecordTag t8E = TREE.findTag("8E")[0];
            // A card that declares cardholder verification in its AIP must supply the CVM list 8E.
            if ((aipBitString[3] == '1') && (t8E.isEmpty))
            {
                tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
            }
            EMVCheckKNew2018.Tree.RecordTag t8F = TREE.findTag("8F")[0];
            // 8F, 90 and 9F32 are needed for any offline data authentication the AIP declares
            // (SDA, DDA or CDA); all set the same bit, so several missing tags give the same TVR
            // as one.
            if (((aipBitString[1] == '1') || (aipBitString[2] == '1')) || (aipBitString[7] == '1'))
            {
                if (t8F.isEmpty)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
                }
            }
            EMVCheckKNew2018.Tree.RecordTag t90 = TREE.findTag("90")[0];
            if (((aipBitString[1] == '1') || (aipBitString[2] == '1')) || (aipBitString[7] == '1'))
            {
                if (t90.isEmpty)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
                }
            }
            EMVCheckKNew2018.Tree.RecordTag t9F32 = TREE.findTag("9F32")[0];
            if (((aipBitString[1] == '1') || (aipBitString[2] == '1')) || (aipBitString[7] == '1'))
            {
                if (t9F32.isEmpty)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
                }
            }
            EMVCheckKNew2018.Tree.RecordTag t92 = TREE.findTag("92")[0];
            if (!t9F14.isEmpty && !t9F23.isEmpty)
            {
                EMVCheckKNew2018.Tree.RecordTag t9f13 = TREE.findTag("9F13")[0];
                string sw;
                // The last online ATC register 9F13 is fetched under the same condition; command
                // is overwritten, so it holds this second command whenever both were sent.
                t9f13.valTag = cardReader.GetData("9F13", out sw, out command);
            }
            EMVCheckKNew2018.Tree.RecordTag t93 = TREE.findTag("93")[0];
            // 93 is required only when the AIP declares SDA.
            if ((aipBitString[1] == '1') && (t93.isEmpty))
            {
                tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
            }
            EMVCheckKNew2018.Tree.RecordTag t9f46 = TREE.findTag("9F46")[0];
            // 9F46 and 9F47 are required when the AIP declares DDA or CDA.
            if ((aipBitString[2] == '1') || (aipBitString[7] == '1'))
            {
                if (t9f46.isEmpty)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
                }
            }
            EMVCheckKNew2018.Tree.RecordTag t9f47 = TREE.findTag("9F47")[0];
            if ((aipBitString[2] == '1') || (aipBitString[7] == '1'))
            {
                if (t9f47.isEmpty)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
                }
            }
            EMVCheckKNew2018.Tree.RecordTag t9f48 = TREE.findTag("9F48")[0];
            // Only the TVR changes in this method; PadLeft keeps the 10-digit width if the
            // conversion gives fewer digits.
            tvr.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tvrBitString).PadLeft(10, '0');
            // The TSI bit string is not modified here, so it is written back with its value kept,
            // at 4 digits.
            tsi.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tsiBitString).PadLeft(4, '0');
        }
        
        /// <summary>
        /// Checks Application Usage Control against transaction type, terminal and issuer country
        /// and cashback, then the effective and expiry dates, setting TVR byte 2 bits and adding
        /// red nodes that explain each failure.
        /// </summary>
        public void infprocRes(SmartCard cardReader, EMVCheckKNew2018.Tree.RecordTag tvr)
        {
            string tvrBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tvr.valTag);
            // AUC byte 1 occupies indices 0–7 and byte 2 indices 8–15 of this string.
            string aucBitString = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("9F07")[0].valTag);
            
            string ttype = TREE.findTag("9C")[0].valTag;
            string terminalCountry = TREE.findTag("9F1A")[0].valTag;
            string issuerCodeTag = TREE.findTag("5F28")[0].valTag;
            string cashBackSum = TREE.findTag("9F03")[0].valTag;
            
            // The transaction type, terminal country and cashback read from TREE are replaced at
            // once by the terminal values for TREE.rid; only issuerCodeTag keeps the card value.
            ttype = Global.findTerm("9C", TREE.rid).valTag;
            terminalCountry = Global.findTerm("9F1A", TREE.rid).valTag;
            cashBackSum = Global.findTerm("9F03", TREE.rid).valTag;
            
            TreeNode<EMVCheckKNew2018.Tree.RecordTag> AUCNode = new TreeNode<EMVCheckKNew2018.Tree.RecordTag>(TREE.findTag("9F07")[0]);
            // The whole usage check runs only when the card has 9F07; without it no usage rule is
            // tested, but the date checks below still run.
            if (!AUCNode.Value.isEmpty)
            {
                // Each value taken part in the check is recorded with addList under "PR".
                TREE.addList(AUCNode, null, "PR");
                // Empty terminal values are neither recorded nor copied, so the variables keep the
                // values read above.
                TreeNode<EMVCheckKNew2018.Tree.RecordTag> ttypeNode = new TreeNode<EMVCheckKNew2018.Tree.RecordTag>(Global.findTerm("9C", TREE.rid));
                if (!ttypeNode.Value.isEmpty)
                {
                    TREE.addList(ttypeNode, null, "PR");
                    ttype = ttypeNode.Value.valTag;
                }
                TreeNode<EMVCheckKNew2018.Tree.RecordTag> currencyNode = new TreeNode<EMVCheckKNew2018.Tree.RecordTag>(Global.findTerm("9F1A", TREE.rid));
                if (!currencyNode.Value.isEmpty)
                {
                    TREE.addList(currencyNode, null, "PR");
                    terminalCountry = currencyNode.Value.valTag;
                }
                TreeNode<EMVCheckKNew2018.Tree.RecordTag> issuerCodeNode = new TreeNode<EMVCheckKNew2018.Tree.RecordTag>(TREE.findTag("5F28")[0]);
                if (!issuerCodeNode.Value.isEmpty)
                {
                    TREE.addList(issuerCodeNode, null, "PR");
                    issuerCodeTag = issuerCodeNode.Value.valTag;
                }
                else if (((((aucBitString[0] == '1') || (aucBitString[1] == '1')) || ((aucBitString[2] == '1') || (aucBitString[3] == '1'))) || ((aucBitString[4] == '1') || (aucBitString[5] == '1'))))
                {
                    System.Windows.Forms.TreeNode treeNode15 = new System.Windows.Forms.TreeNode("На карте отсутствует тег Issuer Country Code (5F28)!");
                    treeNode15.ImageIndex = 2;
                    // checkNode is called before the node path is used so the Processing
                    // Restriction node can be reached under "Приложение".
                    TREE.checkNode("Processing Restriction");
                    TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(treeNode15);
                }
                TreeNode<EMVCheckKNew2018.Tree.RecordTag> cashBackNode = new TreeNode<EMVCheckKNew2018.Tree.RecordTag>(Global.findTerm("9F03", TREE.rid));
                if (!cashBackNode.Value.isEmpty)
                {
                    TREE.addList(cashBackNode, null, "PR");
                    cashBackSum = cashBackNode.Value.valTag;
                }
                // At most one transaction-type rule applies: types 01, 17 and 18 test AUC index 0
                // when the countries are equal and index 1 when not; type 00 tests indices 2 and
                // 3; type 09 tests indices 4 and 5. Example: type 00, equal countries and AUC byte
                // 1 "C0" (index 2 is 0) set the bit.
                if (((ttype != null) && (terminalCountry != null)) && (issuerCodeTag != null))
                {
                    if ((((ttype == "01") || (ttype == "17")) || (ttype == "18")) && ((terminalCountry == issuerCodeTag) && (aucBitString[0] != '1')))
                    {
                        // Index 11 is TVR byte 2 bit 5, the "Requested service not allowed" bit
                        // set by every usage rule below.
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                        // The red node (image 1) lists the transaction type, the terminal country
                        // and the AUC bit that decided the result.
                        System.Windows.Forms.TreeNode node = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                        node.ImageIndex = 1;
                        System.Windows.Forms.TreeNode node2 = new System.Windows.Forms.TreeNode("Transaction Type = " + ttype + " (" + Global.typeTransaction(ttype) + ")");
                        node.Nodes.Add(node2);
                        node2 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                        node.Nodes.Add(node2);
                        node2 = new System.Windows.Forms.TreeNode("AUC, Byte 1, bit 8 = " + aucBitString[0]);
                        node.Nodes.Add(node2);
                        TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(node);
                    }
                    else if ((((ttype == "01") || (ttype == "17")) || (ttype == "18")) && ((terminalCountry != issuerCodeTag) && (aucBitString[1] != '1')))
                    {
                        // Same transaction types, but the countries differ, so AUC byte 1 bit 7
                        // (index 1) decides.
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                        System.Windows.Forms.TreeNode node3 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                        node3.ImageIndex = 1;
                        System.Windows.Forms.TreeNode node4 = new System.Windows.Forms.TreeNode("Transaction Type = " + ttype + " (" + Global.typeTransaction(ttype) + ")");
                        node3.Nodes.Add(node4);
                        node4 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                        node3.Nodes.Add(node4);
                        node4 = new System.Windows.Forms.TreeNode("AUC, Byte 1, bit 7 = " + aucBitString[1]);
                        node3.Nodes.Add(node4);
                        TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(node3);
                    }
                    else if (((ttype == "00") && (terminalCountry == issuerCodeTag)) && (aucBitString[2] != '1'))
                    {
                        // Type 00 with equal countries depends on AUC byte 1 bit 6 (index 2).
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                        System.Windows.Forms.TreeNode node5 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                        node5.ImageIndex = 1;
                        System.Windows.Forms.TreeNode node6 = new System.Windows.Forms.TreeNode("Transaction Type = " + ttype + " (" + Global.typeTransaction(ttype) + ")");
                        node5.Nodes.Add(node6);
                        node6 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                        node5.Nodes.Add(node6);
                        node6 = new System.Windows.Forms.TreeNode("AUC, Byte 1, bit 6 = " + aucBitString[2]);
                        node5.Nodes.Add(node6);
                        TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(node5);
                    }
                    else if ((((ttype == "00") && (terminalCountry != issuerCodeTag)) && (aucBitString[3] != '1')))
                    {
                        // Type 00 with different countries depends on AUC byte 1 bit 5 (index 3).
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                        System.Windows.Forms.TreeNode node7 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                        node7.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(node7);
                        System.Windows.Forms.TreeNode node8 = new System.Windows.Forms.TreeNode("Transaction Type = " + ttype + " (" + Global.typeTransaction(ttype) + ")");
                        node7.Nodes.Add(node8);
                        node8 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                        node7.Nodes.Add(node8);
                        node8 = new System.Windows.Forms.TreeNode("AUC, Byte 1, bit 5 = " + aucBitString[3]);
                        node7.Nodes.Add(node8);
                    }
                    else if (((ttype == "09") && (terminalCountry == issuerCodeTag)) && (aucBitString[4] != '1'))
                    {
                        // Type 09 with equal countries depends on AUC byte 1 bit 4 (index 4).
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                        System.Windows.Forms.TreeNode node9 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                        node9.ImageIndex = 1;
                        System.Windows.Forms.TreeNode node10 = new System.Windows.Forms.TreeNode("Transaction Type = " + ttype + " (" + Global.typeTransaction(ttype) + ")");
                        node9.Nodes.Add(node10);
                        node10 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                        node9.Nodes.Add(node10);
                        node10 = new System.Windows.Forms.TreeNode("AUC, Byte 1, bit 4 = " + aucBitString[4]);
                        node9.Nodes.Add(node10);
                        TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(node9);
                    }
                    else if (((ttype == "09") && (terminalCountry != issuerCodeTag)) && (aucBitString[5] != '1'))
                    {
                        // Type 09 with different countries depends on AUC byte 1 bit 3 (index 5).
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                        System.Windows.Forms.TreeNode node11 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                        node11.ImageIndex = 1;
                        System.Windows.Forms.TreeNode node12 = new System.Windows.Forms.TreeNode("Transaction Type = " + ttype + " (" + Global.typeTransaction(ttype) + ")");
                        node11.Nodes.Add(node12);
                        node12 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                        node11.Nodes.Add(node12);
                        node12 = new System.Windows.Forms.TreeNode("AUC, Byte 1, bit 3 = " + aucBitString[5]);
                        node11.Nodes.Add(node12);
                        TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(node11);
                    }
                }
                // Any cashback other than twelve zero digits is tested against AUC byte 2 bit 8
                // (index 8) for equal countries and bit 7 (index 9) otherwise; this runs apart
                // from the type chain, so both may set the same TVR bit and add two nodes.
                if (((cashBackSum != "000000000000") && (terminalCountry == issuerCodeTag)) && (aucBitString[8] != '1'))
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                    System.Windows.Forms.TreeNode treeNode26 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                    treeNode26.ImageIndex = 1;
                    System.Windows.Forms.TreeNode treeNode27 = new System.Windows.Forms.TreeNode("CashBack = " + cashBackSum);
                    treeNode26.Nodes.Add(treeNode27);
                    treeNode27 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                    treeNode26.Nodes.Add(treeNode27);
                    treeNode27 = new System.Windows.Forms.TreeNode("AUC, Byte 2, bit 8 = " + aucBitString[8]);
                    treeNode26.Nodes.Add(treeNode27);
                    TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(treeNode26);
                }
                else if (((cashBackSum != "000000000000") && (terminalCountry != issuerCodeTag)) && (aucBitString[9] != '1'))
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 11) + "1") + Global.SubstringN(tvrBitString, 12);
                    System.Windows.Forms.TreeNode treeNode30 = new System.Windows.Forms.TreeNode("[Requested service not allowed for card product]");
                    treeNode30.ImageIndex = 1;
                    System.Windows.Forms.TreeNode treeNode31 = new System.Windows.Forms.TreeNode("CashBack = " + cashBackSum);
                    treeNode30.Nodes.Add(treeNode31);
                    treeNode31 = new System.Windows.Forms.TreeNode("Terminal Country Code =  = " + terminalCountry);
                    treeNode30.Nodes.Add(treeNode31);
                    treeNode31 = new System.Windows.Forms.TreeNode("AUC, Byte 2, bit 7 = " + aucBitString[9]);
                    treeNode30.Nodes.Add(treeNode31);
                    TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(treeNode30);
                }
            }
            EMVCheckKNew2018.Tree.RecordTag t5F25 = TREE.findTag("5F25")[0];
            EMVCheckKNew2018.Tree.RecordTag t5F24 = TREE.findTag("5F24")[0];
            // Today carries no time part, so the date comparisons work on whole days.
            System.DateTime today = System.DateTime.Today;
            if (!t5F25.isEmpty)
            {
                // The value is read as YYMMDD digits and the year as 2000 + YY, so "99" gives year
                // 2099; digits that do not form a valid date make Convert or DateTime throw.
                string yearString = Global.SubstringN(t5F25.valTag, 0, 2);
                string monthString = Global.SubstringN(t5F25.valTag, 2, 2);
                string dayString = Global.SubstringN(t5F25.valTag, 4, 2);
                System.DateTime effectiveDate = new System.DateTime(2000 + System.Convert.ToInt32(yearString), System.Convert.ToInt32(monthString), System.Convert.ToInt32(dayString));
                // The effective day itself counts as valid; only a later date sets index 10, TVR
                // byte 2 bit 6.
                if (effectiveDate > today)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 10) + "1") + Global.SubstringN(tvrBitString, 11);
                    TREE.checkNode("Processing Restriction");
                    System.Windows.Forms.TreeNode treeNode37 = new System.Windows.Forms.TreeNode("[Application not yet effective]: " + effectiveDate.Day.ToString().PadLeft(2, '0') + "." + effectiveDate.Month.ToString().PadLeft(2, '0') + "." + effectiveDate.Year.ToString());
                    treeNode37.ImageIndex = 1;
                    TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(treeNode37);
                }
            }
            if (!t5F24.isEmpty)
            {
                string yearString = Global.SubstringN(t5F24.valTag, 0, 2);
                string monthString = Global.SubstringN(t5F24.valTag, 2, 2);
                string dayString = Global.SubstringN(t5F24.valTag, 4, 2);
                System.DateTime expiryDate = new System.DateTime(2000 + System.Convert.ToInt32(yearString), System.Convert.ToInt32(monthString), System.Convert.ToInt32(dayString));
                // The expiry day itself counts as valid; from the next day index 9, TVR byte 2 bit
                // 7, is set.
                if (today > expiryDate)
                {
                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 9) + "1") + Global.SubstringN(tvrBitString, 10);
                    TREE.checkNode("Processing Restriction");
                    System.Windows.Forms.TreeNode treeNode41 = new System.Windows.Forms.TreeNode("[Expired application]: " + expiryDate.Day.ToString().PadLeft(2, '0') + "." + expiryDate.Month.ToString().PadLeft(2, '0') + "." + expiryDate.Year.ToString());
                    treeNode41.ImageIndex = 1;
                    TREE.root.Nodes["Приложение"].Nodes["Processing Restriction"].Nodes.Add(treeNode41);
                }
            }
            // Only the TVR is written back by this method.
            tvr.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tvrBitString).PadLeft(10, '0');
        }
        
        /// <summary>
        /// Runs cardholder verification over the CVM list 8E: fills cvmR as CVM code, condition and
        /// result bytes and sets TVR byte 3 bits and TSI byte 1 bit 7.
        /// </summary>
        public void cardVer(EMVCheckKNew2018.Tree.RecordTag tvr, EMVCheckKNew2018.Tree.RecordTag tsi, EMVCheckKNew2018.Tree.RecordTag cvmR, EMVCheckKNew2018.Tree.RecordTag tCap)
        {
            string amountX, amountY, cvmRules;
            EMVCheckKNew2018.Tree.RecordTag t8e = TREE.findTag("8E")[0];
            string tvrBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tvr.valTag);
            string tsiBitString = EMWCheckKNew2018.Functions.HexStringToBitString(tsi.valTag);
            // 8E is split by hex digits: 0–7 amount X, 8–15 amount Y, the rest the rules. Example:
            // 28 digits give X, Y and 12 digits of rules, that is three 4-digit rules; exactly 16
            // digits leave no rules.
            if (!t8e.isEmpty)
            {
                if (t8e.valTag.Length > 16)
                {
                    amountX = Global.SubstringN(t8e.valTag, 0, 8);
                    amountY = Global.SubstringN(t8e.valTag, 8, 8);
                    cvmRules = Global.SubstringN(t8e.valTag, 16);
                }
                else if (t8e.valTag.Length > 8)
                {
                    amountX = Global.SubstringN(t8e.valTag, 0, 8);
                    amountY = Global.SubstringN(t8e.valTag, 8, 8);
                    cvmRules = "";
                }
                else if (t8e.valTag.Length > 0)
                {
                    amountX = Global.SubstringN(t8e.valTag, 0, 8);
                    amountY = "";
                    cvmRules = "";
                }
                else
                {
                    amountX = "";
                    amountY = "";
                    cvmRules = "";
                }
                string aipBitString = EMWCheckKNew2018.Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);
                System.Collections.Generic.List<tagCVM> tagCVMList = new System.Collections.Generic.List<tagCVM>();
                // Verification runs only when AIP index 3 (byte 1 bit 5) is set; otherwise cvmR
                // gets "3F0000", CVM code 3F (no CVM performed), condition 00 and result 00.
                if (aipBitString[3] == '1')
                {
                    // No rules while the AIP requires verification: TVR index 2, ICC data missing,
                    // is set.
                    if (cvmRules == "")
                    {
                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 2) + "1") + Global.SubstringN(tvrBitString, 3);
                        cvmR.valTag = "3F0000";
                    }
                    else
                    {
                        // Rules are cut 4 digits at a time. Example: "42031E03" gives "4203" and
                        // "1E03"; a tail shorter than 4 digits becomes the last rule as it is.
                        while (cvmRules != "")
                        {
                            string cvmRule;
                            if (cvmRules.Length > 4)
                            {
                                cvmRule = Global.SubstringN(cvmRules, 0, 4);
                                cvmRules = Global.SubstringN(cvmRules, 4);
                            }
                            else
                            {
                                cvmRule = Global.SubstringN(cvmRules, 0, 4);
                                cvmRules = "";
                            }
                            tagCVMList.Add(new tagCVM(cvmRule));
                        }
                        // Rules are tried in list order; i = 1000 ends the loop as soon as a rule
                        // decides the result, otherwise the next rule is tried.
                        for (int i = 0; i < tagCVMList.Count; i++)
                        {
                            EMVCheckKNew2018.tagCVM tagcvm = tagCVMList[i];
                            // b281 picks the path: "00" goes to the general handling after the
                            // switch unless b161 is "000000", "03" is handled entirely inside its
                            // case, and every other value skips the rule.
                            switch (tagcvm.b281)
                            {
                                case "00":
                                    // b161 "000000" gives result 01 and sets TVR index 16 (byte 3
                                    // bit 8, cardholder verification not successful) and TSI index
                                    // 1 (byte 1 bit 7, cardholder verification performed);
                                    // processing then moves on, so a later rule can overwrite
                                    // cvmR.
                                    if ((tagcvm.b161 == "000000"))
                                    {
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                        tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                        continue;
                                    }
                                    break;

                                case "03":
                                    // A "03" rule applies only when Tagging.cvmCodeSup reports
                                    // that tCap supports b161; otherwise it is skipped.
                                    if (Tagging.cvmCodeSup(tCap, tagcvm.b161) == true)
                                    {
                                        // Result byte by EMV CVM code: 000010 enciphered PIN
                                        // online and 011110 signature give 00, 011111 no CVM
                                        // required gives 02, the offline PIN codes 000001, 000011,
                                        // 000100 and 000101 give 01. Any other code leaves cvmR as
                                        // before.
                                        switch (tagcvm.b161)
                                        {
                                            case "000001":
                                                cvmR.valTag = tagcvm.bytes + "01";
                                                break;

                                            case "000010":
                                                cvmR.valTag = tagcvm.bytes + "00";
                                                break;

                                            case "000011":
                                                cvmR.valTag = tagcvm.bytes + "01";
                                                break;

                                            case "000100":
                                                cvmR.valTag = tagcvm.bytes + "01";
                                                break;

                                            case "000101":
                                                cvmR.valTag = tagcvm.bytes + "01";
                                                break;

                                            case "011110":
                                                cvmR.valTag = tagcvm.bytes + "00";
                                                break;

                                            case "011111":
                                                cvmR.valTag = tagcvm.bytes + "02";
                                                break;
                                        }
                                        // The result byte sits at hex digits 4–5; any result other
                                        // than 01 ends processing with only the TSI bit set.
                                        if (Global.SubstringN(cvmR.valTag, 4, 2) != "01")
                                        {
                                            tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                            i = 1000;
                                        }
                                        else if (tagcvm.b17 == "0")
                                        {
                                            cvmR.valTag = tagcvm.bytes + "01";
                                            tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                            tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                            i = 1000;
                                        }
                                        else if (tagcvm == tagCVMList[tagCVMList.Count - 1])
                                        {
                                            cvmR.valTag = tagcvm.bytes + "01";
                                            tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                            tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                        }
                                    }
                                    // Every "03" rule skips the general handling after the switch.
                                    continue;

                                default:
                                    continue;
                            }
                            // Codes in the ranges 6–29, 32–47 and 48–62 are treated as
                            // unrecognised. Example: "100001" is 0x21 = 33, inside 32–47, so TVR
                            // index 17 (byte 3 bit 7, unrecognised CVM) is set before the b17
                            // decision.
                            if (((EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(tagcvm.b161)) >= EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString("000110"))) && (EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(tagcvm.b161)) <= EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString("011101")))) || (((EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(tagcvm.b161)) >= EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString("100000"))) && (EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(tagcvm.b161)) <= EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString("101111")))) || ((EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(tagcvm.b161)) >= EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString("110000"))) && (EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString(tagcvm.b161)) <= EMWCheckKNew2018.Functions.HexStringToInt(EMWCheckKNew2018.Functions.BitStringToHexString("111110"))))))
                            {
                                tvrBitString = (Global.SubstringN(tvrBitString, 0, 17) + "1") + Global.SubstringN(tvrBitString, 18);
                                // The same b17 rule applies: "0" fails verification at once,
                                // otherwise only the last rule marks the failure.
                                if (tagcvm.b17 == "0")
                                {
                                    cvmR.valTag = tagcvm.bytes + "01";
                                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                    tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                    i = 1000;
                                }
                                else if (tagcvm == tagCVMList[tagCVMList.Count - 1])
                                {
                                    cvmR.valTag = tagcvm.bytes + "01";
                                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                    tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                }
                            }
                            else if (Tagging.cvmCodeSup(tCap, tagcvm.b161) == true)
                            {
                                // A recognised code the terminal supports gets its result byte as
                                // in the "03" case, with the same stop or continue rules.
                                switch (tagcvm.b161)
                                {
                                    case "000001":
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        break;

                                    case "000010":
                                        cvmR.valTag = tagcvm.bytes + "00";
                                        break;

                                    case "000011":
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        break;

                                    case "000100":
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        break;

                                    case "000101":
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        break;

                                    case "011110":
                                        cvmR.valTag = tagcvm.bytes + "00";
                                        break;

                                    case "011111":
                                        cvmR.valTag = tagcvm.bytes + "02";
                                        break;
                                }
                                if (Global.SubstringN(cvmR.valTag, 4, 2) == "01")
                                {
                                    if (tagcvm.b17 == "0")
                                    {
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                        tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                        i = 1000;
                                    }
                                    else if (tagcvm == tagCVMList[tagCVMList.Count - 1])
                                    {
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                        tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                    }
                                }
                                else
                                {
                                    tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                    i = 1000;
                                }
                            }
                            else if (tagcvm.b161 == "000010")
                            {
                                // Online PIN without terminal support sets TVR index 19, byte 3
                                // bit 5 (PIN entry required and PIN pad not present or not
                                // working), and the next rule is tried.
                                tvrBitString = (Global.SubstringN(tvrBitString, 0, 19) + "1") + Global.SubstringN(tvrBitString, 20);
                            }
                            else if ((((tagcvm.b161 == "000001") || (tagcvm.b161 == "000011")) || (tagcvm.b161 == "000100")) || (tagcvm.b161 == "000101"))
                            {
                                // Offline PIN codes the terminal does not support: if tCap byte 2
                                // bit 8 (index 8) or bit 5 (index 11) is set, the rule fails as an
                                // unsuccessful PIN; otherwise index 19 is set and the next rule is
                                // tried.
                                if (((EMWCheckKNew2018.Functions.HexStringToBitString(tCap.valTag)[8] == '1') || (EMWCheckKNew2018.Functions.HexStringToBitString(tCap.valTag)[11] == '1')))
                                {
                                    if (tagcvm.b17 == "0")
                                    {
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                        tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                        i = 1000;
                                    }
                                    else if (tagcvm == tagCVMList[tagCVMList.Count - 1])
                                    {
                                        cvmR.valTag = tagcvm.bytes + "01";
                                        tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                        tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                    }
                                }
                                else
                                {
                                    tvrBitString = (Global.SubstringN(tvrBitString, 0, 19) + "1") + Global.SubstringN(tvrBitString, 20);
                                }
                            }
                            else if (tagcvm.b17 == "0")
                            {
                                // Any other recognised code the terminal does not support fails
                                // verification when b17 is "0"; otherwise the next rule is tried
                                // and the last one records the failure.
                                cvmR.valTag = tagcvm.bytes + "01";
                                tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                                i = 1000;
                            }
                            else if (tagcvm == tagCVMList[tagCVMList.Count - 1])
                            {
                                cvmR.valTag = tagcvm.bytes + "01";
                                tvrBitString = (Global.SubstringN(tvrBitString, 0, 16) + "1") + Global.SubstringN(tvrBitString, 17);
                                tsiBitString = (Global.SubstringN(tsiBitString, 0, 1) + "1") + Global.SubstringN(tsiBitString, 2);
                            }
                        }
                    }
                }
                else
                {
                    cvmR.valTag = "3F0000";
                }
            }
            else
            {
                cvmR.valTag = "3F0000";
            }
            // Index 24, TVR byte 4 bit 8, is set on every call, whatever the verification outcome.
            tvrBitString = (Global.SubstringN(tvrBitString, 0, 24) + "1") + Global.SubstringN(tvrBitString, 25);
            // TVR and TSI are written back at their fixed widths of 10 and 4 hex digits.
            tvr.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tvrBitString).PadLeft(10, '0');
            tsi.valTag = EMWCheckKNew2018.Functions.BitStringToHexString(tsiBitString).PadLeft(4, '0');
        }
    }
}
