/*
 * Collects extra card data and runs the static offline data authentication checks of an EMV test,
 * writing results into the form's TREE. getDatas lets a Tags* class, chosen by the rid member,
 * return tag nodes and files them under "GETDATA" and "READRECORDGET". verifSDA recovers the
 * issuer public key certificate (tag 90) with a CA key looked up in Global.dictTableKPC, checks
 * key length, hash, PAN prefix and dates, and stores the issuer key in pk. retrSDA then reads that
 * key from pk to recover the signed static application data (tag 93) and check its hash, so
 * verifSDA has to run first. Both verification methods add error nodes under "Приложение" →
 * "Offline Data Authentication" and write updated TVR and TSI bits back into the RecordTag objects
 * passed in.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Windows.Forms;

using Microsoft.Win32;


using EMVCheckKNew2018;
using EMWCheckKNew2018;

using EMVCheckKNew2018.Tree;
using EMVCheckKNew2018.InfoClasses;



namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        #region Основные процедуры (запуск проверки, ее перезапуск и продолжение)

        /// <summary>
        /// Gathers extra data for the selected application and adds it to TREE. The rid member
        /// picks one of four Tags* classes, and each returns a node whose children are paired by
        /// index with entries of two string lists, so child i goes with dopInfTagGD[i] and
        /// dopInfKindGD[i]. Only the TagsMIR branch also returns read-record nodes with their own
        /// pair of lists. When rid matches no case, the nodes created below are left as they were.
        /// </summary>
        public void getDatas(SmartCard cardReader, selApp selAid, List<string> tagsMC)
        {
            // Each tag string is parsed with CreateTree against TREE.rid and only the root
            // RecordTag is kept; this list is passed to TagsMChip alone.
            List<RecordTag> tagsEMV = new List<RecordTag>();
            foreach (string tag in tagsMC)
            {
                CreateTree tagTree = new CreateTree(tag, TREE.rid);
                tagsEMV.Add(tagTree.root.Value);
            }
            // Both nodes exist before the switch so the checks below never see null from branches
            // that leave them alone; the constructors in the switch replace them through out
            // parameters.
            TreeNode<RecordTag> testData = new TreeNode<RecordTag>();
            TreeNode<RecordTag> records = new TreeNode<RecordTag>();
            // Control.Refresh redraws the form now, before the card exchanges in the switch run.
            Refresh();


            // The GD pair describes GET DATA results and the RG pair describes READ RECORD
            // results; only TagsMIR fills the RG pair.
            List<string> dopInfTagGD = new List<string>();
            List<string> dopInfKindGD = new List<string>();

            List<string> dopInfTagRG = new List<string>();
            List<string> dopInfKindRG = new List<string>();

            // The constructed objects are not kept; only the values they return through out
            // parameters are used.
            switch (rid)
            {
                case "A000000004":
                    {
                        // TagsMChip is the only branch that also gets the parsed tag list built
                        // above.
                        TagsMChip tMC = new TagsMChip(cardReader, tagsEMV, selAid, out testData, out dopInfTagGD, out dopInfKindGD);
                    }
                    break;
                case "A000000003":
                    {
                        TagsVisa tVisa = new TagsVisa(cardReader, selAid, out testData, out dopInfTagGD, out dopInfKindGD);
                    }
                    break;
                case "A000000658":
                    {
                        // Besides the GET DATA results, this branch returns read-record nodes and
                        // their two info lists.
                        TagsMIR tMIR = new TagsMIR(cardReader, selAid, out testData, out dopInfTagGD, out dopInfKindGD, out records, out dopInfTagRG, out dopInfKindRG);
                    }
                    break;
                case "A000000333":
                    {
                        TagsUPI tUPI = new TagsUPI(cardReader, selAid, out testData, out dopInfTagGD, out dopInfKindGD);
                    }
                    break;
            }

            // GET DATA
            if (testData != null && testData.Children.Count > 0)
            {
                for (int i = 0; i < testData.Children.Count; i++)
                {
                    // Both lists are indexed by child position, so each needs at least as many
                    // entries as testData has children.
                    TREE.addList(testData.Children[i], dopInfTagGD[i], "GETDATA",dopInfKindGD[i], null, true, false, false);
                }
            }

            // READ RECORD
            if (records != null && records.Children.Count > 0)
            {
                for (int i = 0; i < records.Children.Count; i++)
                {
                    // Same pairing as above, with records children matched to the RG lists under
                    // the "READRECORDGET" label.
                    TREE.addList(records.Children[i], dopInfTagRG[i], "READRECORDGET", dopInfKindRG[i], null, true, false, false);
                }
            }
        }

        /// <summary>
        /// Checks the issuer public key certificate of static data authentication. It decides from
        /// the AIP whether any offline authentication applies, finds the CA key by the AID's first
        /// 10 hex digits and tag 8F, recovers tag 90 with RSA and adds check nodes to testData.
        /// Outputs: sert is tag 90, key the CA modulus, sertResp the parsed certificate, testData
        /// the checks (null unless the certificate parsed as right). Each failure sets the TVR
        /// failure bits for the methods the AIP marks supported.
        /// </summary>
        public void verifSDA(RecordTag tvr, RecordTag tsi, string aid, out string sert, out string key, out CreateTree sertResp, out TreeNode<RecordTag> testData)
        {
            // TVR and TSI are handled as strings of '0' and '1', index 0 being the most
            // significant bit of the first byte; they go back to hex at the end.
            string b1 = Functions.HexStringToBitString(tvr.valTag);

            string b2 = Functions.HexStringToBitString(tsi.valTag);

            // All out values start as null so each early exit leaves them defined.
            testData = null;

            sertResp = null;

            sert = null;
            key = null;

            string AIP;

            // Without tag 82 the AIP is taken as all zero bits, so only numTree or transactionType
            // can still enable the checks below.
            if (TREE.findTag("82").Count == 0)
            {
                AIP = Functions.HexStringToBitString("0000");
            }
            else
            {
                AIP = Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);
            }

            // In EMV AIP byte 1, index 1 is SDA supported, index 2 DDA supported and index 7 CDA
            // supported. Any of them, or numTree 3 or 4, or transactionType "EMV2", enables the
            // checks; otherwise the last else marks offline data authentication as not performed.
            if (AIP[1] == '1' || AIP[2] == '1' || AIP[7] == '1' || TREE.numTree == 3 || TREE.numTree == 4 || transactionType == "EMV2")
            {

                // Clears TVR index 0 ("offline data authentication was not performed") because an
                // authentication is attempted from here on.
                b1 = '0' + Global.SubstringN(b1, 1);
                // Tag 8F must occur exactly once and be non-empty; a duplicate goes to the same
                // else branch as a missing tag.
                if (TREE.findTag("8F").Count == 1 && TREE.findTag("8F")[0].isEmpty == false)
                {
                    string caKeyIndex = TREE.findTag("8F")[0].valTag;
                    if (caKeyIndex != null && caKeyIndex != "")
                    {
                        string k;
                        string rest;
                        // The table is searched by the first 10 hex digits of the AID (its 5-byte
                        // registered identifier) and the key index; the calls differ only in the
                        // value 2, 3 or 4, which supply the modulus, the exponent and the date
                        // used later.
                        if (Global.findElement(Global.dictTableKPC, Global.SubstringN(aid, 0, 10), 0, caKeyIndex, 1, 2, out rest) != null)
                        {
                            // Spaces are removed from the table value, and the two sentinel
                            // strings are treated as no key at all.
                            k = Global.findElement(Global.dictTableKPC, Global.SubstringN(aid, 0, 10), 0, caKeyIndex, 1, 2, out rest).Replace(" ", "");
                            if (k == "UnknownTagName" || k == "UnknownTag")
                            {
                                k = null;
                            }
                            // The key out value gets the CA modulus as hex, or null when a
                            // sentinel came back.
                            key = k;

                            string expKey = Global.findElement(Global.dictTableKPC, Global.SubstringN(aid, 0, 10), 0, caKeyIndex, 1, 3, out rest).Replace(" ", "");
                            // A missing exponent entry falls back to "03";
                            // Convert.ToUInt32(expKey) below reads it in decimal, so "03" gives 3.
                            if (expKey == "UnknownTagName")
                            {
                                expKey = "03";
                            }
                            // A null or empty modulus skips to the "PublicKey missing from base"
                            // report further down.
                            if (k != null && k != "")
                            {
                                // Tags 90 and 9F32 must each occur exactly once; otherwise the
                                // failure branch below lists them as missing or duplicated.
                                if (TREE.findTag("90").Count == 1 && TREE.findTag("9F32").Count == 1)
                                {
                                    string iss = TREE.findTag("90")[0].valTag;
                                    sert = iss;
                                    string sdaExp = TREE.findTag("9F32")[0].valTag;
                                    // The certificate goes through the RSA public-key operation
                                    // with CA modulus k and the exponent, which recovers the
                                    // signed data as hex; a null result leads to the length report
                                    // or the internal error report below.
                                    string output = Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(Functions.HexStringToByteArray(iss), Functions.HexStringToByteArray(k), Convert.ToUInt32(expKey)));

                                    if (output != null)
                                    {
                                        // The "iss" mode parses the recovered data as an issuer
                                        // certificate; root.Value.right decides between the
                                        // detailed checks and the decryption error report.
                                        sertResp = new CreateTree(output, "iss", tvr, tsi);
                                        if (sertResp.root.Value.right)
                                        {
                                            //CreateTestDataIss
                                            testData = new TreeNode<RecordTag>();

                                            // The "KEYS" group holds the certificate key field,
                                            // tag 92 when present, and the assembled issuer key.
                                            TreeNode<RecordTag> tC = new TreeNode<RecordTag>();
                                            tC.Value = new RecordTag();
                                            tC.Value.namTag = "KEYS";
                                            
                                            string len = sertResp.findForNameTag("Issuer Public Key Length").Value.valTag;

                                            // ind is the issuer key length in bytes read from the
                                            // hex length field; "60" gives 96.
                                            int ind = Functions.HexStringToInt(sertResp.findForNameTag("Issuer Public Key Length").Value.valTag);

                                            string issKeyDigits = sertResp.findForNameTag("Issuer Public Key or Leftmost Digits of the Issuer Public Key").Value.valTag;
                                            // The certificate field can be longer than the key,
                                            // with padding; it is cut to ind*2 hex digits. With
                                            // length 96 and a 100-byte field, the first 192 hex
                                            // digits remain. Only this local string is cut; the
                                            // child added next keeps the full field.
                                            if (issKeyDigits.Length / 2 > ind)
                                            {
                                                issKeyDigits = Global.SubstringN(issKeyDigits, 0, ind * 2);
                                            }
                                            tC.AddChild(sertResp.findForNameTag("Issuer Public Key or Leftmost Digits of the Issuer Public Key"));

                                            // Tag 92 carries the part of the key that did not fit
                                            // in the certificate. Indexing [0] needs a 92 entry in
                                            // TREE; a null value or the "Tag Length Not Right"
                                            // marker counts as no remainder.
                                            string issKeyRemainder = TREE.findTag("92")[0].valTag;
                                            if (issKeyRemainder == null || issKeyRemainder == "Tag Length Not Right")
                                            {
                                                issKeyRemainder = "";
                                            }
                                            else
                                            {
                                                tC.AddChild(TREE.findTag("92")[0]);
                                            }

                                            // The assembled key and exponent 9F32 are stored in
                                            // pk, the only way retrSDA gets the issuer key.
                                            pk.setIssKey(issKeyDigits + issKeyRemainder, TREE.findTag("9F32")[0].valTag);


                                            RecordTag tipk = new RecordTag();
                                            tipk.valTag = issKeyDigits + issKeyRemainder;
                                            tipk.namTag = "Issuer Public Key";
                                            tipk.lenTag = sertResp.findForNameTag("Issuer Public Key Length").Value.valTag;
                                            tipk.isEmpty = false;

                                            // The key counts as failed when its hex digit count is
                                            // not twice the byte length from the certificate, for
                                            // example 190 digits against length "60" (96 bytes,
                                            // 192 digits).
                                            if (Functions.HexStringToInt(tipk.lenTag) * 2 != tipk.valTag.Length)
                                            {
                                                tipk.right = false;
                                                tipk.imInd = (int)RecordTag.INCON.ERROR;
                                                tipk.namTag = "[Failed] " + tipk.namTag + " - Длинна ключа не совпадает с указанной";
                                            }
                                            tC.AddChild(tipk);
                                            testData.AddChild(tC);

                                            RecordTag tpk;

                                            // The same length rule checked in bytes; on mismatch
                                            // two nodes show the certificate value and the
                                            // computed one, and the TVR bits are set.
                                            string bufKeysInfo = sertResp.findForNameTag("Issuer Public Key Length").Value.valTag;
                                            if ((issKeyDigits + issKeyRemainder).Length / 2 == Functions.HexStringToInt(bufKeysInfo))
                                            {
                                                tpk = new RecordTag(bufKeysInfo, "Key Length", null);
                                                testData.AddChild(tpk);
                                            }
                                            else
                                            {
                                                tpk = new RecordTag(bufKeysInfo, "[Failed] Key Length from certificate:", null);
                                                tpk.right = false;
                                                tpk.failed = "Key Length from certificate: " + bufKeysInfo;
                                                tpk.imInd = (int)RecordTag.INCON.ERROR;
                                                testData.AddChild(tpk);

                                                tpk = new RecordTag(Functions.IntToHexString((issKeyDigits + issKeyRemainder).Length / 2), "Calculated Key Length:", null);
                                                tpk.right = true;
                                                tpk.failed = "";
                                                tpk.imInd = (int)RecordTag.INCON.NONE;
                                                testData.AddChild(tpk);

                                                // Failure marking used in each failed branch of this
                                                // method: for every method the AIP marks supported,
                                                // the matching TVR byte 1 bit is set, AIP index 1 to
                                                // TVR index 1 (SDA failed), index 2 to index 4 (DDA
                                                // failed), index 7 to index 5 (CDA failed). An AIP
                                                // byte 01000000 sets only TVR index 1.
                                                if (AIP[1] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                                }
                                                if (AIP[2] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                                }
                                                if (AIP[7] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                                }
                                            }


                                            // Children 1 through 10 of the parsed certificate are
                                            // joined in order, then the key remainder and the 9F32
                                            // exponent; child 0 and any later children are left
                                            // out, so the result depends on the child order
                                            // CreateTree builds.
                                            string concat = "";
                                            for (int i = 1; i < 11; i++)
                                            {
                                                concat = concat + sertResp.root.Children[i].Value.valTag;
                                            }
                                            concat = concat + issKeyRemainder + sdaExp;

                                            tpk = new RecordTag(concat, "Hash Input", null);
                                            testData.AddChild(tpk);

                                            // SHA-1 is computed over the hex-decoded input and
                                            // compared as a hex string with "Hash Result", so both
                                            // sides must use the same letter case to match.
                                            string sha1_Hash = Functions.ByteArrayToHexString(CryptoPublic.GetSha1(Functions.HexStringToByteArray(concat)));

                                            string cert_Hash = sertResp.findForNameTag("Hash Result").Value.valTag;

                                            if (sha1_Hash == cert_Hash)
                                            {
                                                tpk = new RecordTag(sha1_Hash, "Calculated Hash", null);
                                                testData.AddChild(tpk);
                                            }
                                            else
                                            {
                                                tpk = new RecordTag(sha1_Hash, "[Failed] Hash calculated:", null);
                                                tpk.right = false;
                                                tpk.failed = "Hash calculated: " + sha1_Hash;
                                                tpk.imInd = (int)RecordTag.INCON.ERROR;
                                                testData.AddChild(tpk);

                                                tpk = new RecordTag(cert_Hash, "Hash from certificate:", null);
                                                tpk.right = true;
                                                tpk.failed = "";
                                                tpk.imInd = (int)RecordTag.INCON.NONE;
                                                testData.AddChild(tpk);

                                                // A hash mismatch marks the supported methods as
                                                // failed, like the length mismatch above.
                                                if (AIP[1] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                                }
                                                if (AIP[2] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                                }
                                                if (AIP[7] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                                }
                                            }

                                            // Indexing [0] needs tag 5A (the PAN) to be in TREE.
                                            string tag5A = TREE.findTag("5A")[0].valTag;

                                            string issuerId = sertResp.findForNameTag("Issuer Identifier").Value.valTag;
                                            // The issuer identifier is padded on the right with
                                            // 'F'; everything from the first 'F' is dropped and
                                            // the rest must start the PAN. "123456FF" becomes
                                            // "123456" and matches any PAN beginning 123456;
                                            // without an 'F' the whole field is compared.
                                            if (issuerId.Contains('F'))
                                            {
                                                issuerId = Global.SubstringN(issuerId, 0, issuerId.IndexOf('F'));
                                            }

                                            if (Global.SubstringN(tag5A, 0, issuerId.Length) == issuerId)
                                            {
                                                tpk = new RecordTag(tag5A, "Pan", null);
                                                testData.AddChild(tpk);
                                            }
                                            else
                                            {
                                                tpk = new RecordTag(issuerId, "[Failed] Pan from certificate", null);
                                                tpk.right = false;
                                                tpk.failed = "Pan from certificate: " + issuerId;
                                                tpk.imInd = (int)RecordTag.INCON.ERROR;
                                                testData.AddChild(tpk);

                                                tpk = new RecordTag(tag5A, "Pan from card", null);
                                                tpk.right = true;
                                                tpk.failed = "";
                                                tpk.imInd = (int)RecordTag.INCON.NONE;
                                                testData.AddChild(tpk);

                                                if (AIP[1] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                                }
                                                if (AIP[2] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                                }
                                                if (AIP[7] == '1')
                                                {
                                                    b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                                }
                                            }

                                            // The CA key date comes from the same table entry; an
                                            // empty value skips all date checks and adds only a
                                            // warning.
                                            string caKeyDate = Global.findElement(Global.dictTableKPC, Global.SubstringN(aid, 0, 10), 0, caKeyIndex, 1, 4, out rest);

                                            string certExpDate = sertResp.findForNameTag("Certificate Expiration Date").Value.valTag;
                                            string appDate = "";

                                            // 5F24 is read as YYMMDD; with six digits exDate, a
                                            // form member, becomes day 15 of month MM in year
                                            // 20YY. Any other length leaves exDate unchanged.
                                            if (TREE.findTag("5F24").Count > 0)
                                            {
                                                if (TREE.findTag("5F24")[0].isEmpty == false)
                                                {
                                                    appDate = TREE.findTag("5F24")[0].valTag;
                                                }
                                                if (appDate.Length == 6)
                                                {
                                                    exDate = new DateTime(Convert.ToInt32("20" + Global.SubstringN(appDate, 0, 2)), Convert.ToInt32(Global.SubstringN(appDate, 2, 2)), 15);
                                                }
                                            }

                                            if (caKeyDate != "")
                                            {
                                                // The certificate expiry is MMYY and becomes day 15
                                                // of that month in 20YY; it is also stored in the
                                                // form member issDate.
                                                string MonthCert = Global.SubstringN(certExpDate, 0, 2);
                                                string YearCert = Global.SubstringN(certExpDate, 2, 2);
                                                DateTime cert = new DateTime(2000 + Int32.Parse(YearCert), Int32.Parse(MonthCert), 15);
                                                issDate = cert;

                                                string MonthCa = Global.SubstringN(caKeyDate, 0, 2);
                                                string YearCa = Global.SubstringN(caKeyDate, 2, 2);
                                                DateTime Oct = new DateTime(2000 + Int32.Parse(YearCa), Int32.Parse(MonthCa), 15);

                                                string strMon = DateTime.Today.Month.ToString();
                                                string strYear = DateTime.Today.Year.ToString();
                                                // Now is today at midnight, so the expiry test below
                                                // compares whole days.
                                                DateTime Now = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                                                // default(DateTime) stands for "no 5F24 date"; that
                                                // case adds a failed node but sets no TVR bits.
                                                if (exDate != default(DateTime))
                                                {
                                                    // The certificate must not expire in an earlier
                                                    // month than the card; both dates use day 15, so
                                                    // equal months pass.
                                                    if (cert >= exDate)
                                                    {
                                                        tpk = new RecordTag(appDate, "5F24 Date", null);
                                                        testData.AddChild(tpk);
                                                    }
                                                    else
                                                    {
                                                        // The card date is shown as MMYY followed by the
                                                        // month name from Global.monthText and the full
                                                        // year.
                                                        tpk = new RecordTag(exDate.Month.ToString().PadLeft(2, '0') + Global.SubstringN(exDate.Year.ToString(), 2) + " (" + Global.monthText(exDate.Month.ToString()) + " " + exDate.Year.ToString() + ")", "Date from 5F24", null);
                                                        tpk.right = true;
                                                        tpk.failed = "";
                                                        tpk.imInd = (int)RecordTag.INCON.NONE;
                                                        testData.AddChild(tpk);

                                                        tpk = new RecordTag("", "[Failed] Date from certificate < Date from 5F24", null);
                                                        tpk.right = false;
                                                        tpk.failed = "Date from certificate: " + cert.Month.ToString() + "." + cert.Year.ToString();
                                                        tpk.imInd = (int)RecordTag.INCON.ERROR;
                                                        testData.AddChild(tpk);

                                                        if (AIP[1] == '1')
                                                        {
                                                            b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                                        }
                                                        if (AIP[2] == '1')
                                                        {
                                                            b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                                        }
                                                        if (AIP[7] == '1')
                                                        {
                                                            b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    tpk = new RecordTag("", "[Failed] 5F24 не удалось найти на карте", null);
                                                    tpk.right = false;
                                                    tpk.failed = "Date from certificate: ";
                                                    tpk.imInd = (int)RecordTag.INCON.ERROR;
                                                    testData.AddChild(tpk);
                                                }


                                                // Day 15 minus 14 days is the 1st of the expiry
                                                // month, plus one month is the 1st of the next
                                                // month; the certificate passes while today is
                                                // earlier, i.e. through the last day of its expiry
                                                // month.
                                                if (!(cert.AddDays(-14).AddMonths(1) <= Now))
                                                {
                                                    tpk = new RecordTag(certExpDate, "Date", null);
                                                    testData.AddChild(tpk);
                                                }
                                                else
                                                {
                                                    tpk = new RecordTag(cert.Month.ToString().PadLeft(2, '0') + Global.SubstringN(cert.Year.ToString(), 2) + " (" + Global.monthText(cert.Month.ToString()) + " " + cert.Year.ToString() + ")", "[Failed] Date from certificate", null);
                                                    tpk.right = false;
                                                    tpk.failed = "Date from certificate: " + cert.Month.ToString() + "." + cert.Year.ToString();
                                                    tpk.imInd = (int)RecordTag.INCON.ERROR;
                                                    testData.AddChild(tpk);

                                                    // On failure both the certificate month and the
                                                    // current month are shown as MMYY with month name
                                                    // and year.
                                                    tpk = new RecordTag(Now.Month.ToString().PadLeft(2, '0') + Global.SubstringN(Now.Year.ToString(), 2) + " (" + Global.monthText(Now.Month.ToString()) + " " + Now.Year.ToString() + ")", "Date Now", null);
                                                    tpk.right = true;
                                                    tpk.failed = "";
                                                    tpk.imInd = (int)RecordTag.INCON.NONE;
                                                    testData.AddChild(tpk);

                                                    if (AIP[1] == '1')
                                                    {
                                                        b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                                    }
                                                    if (AIP[2] == '1')
                                                    {
                                                        b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                                    }
                                                    if (AIP[7] == '1')
                                                    {
                                                        b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                // Only a warning: a CA key without a date in the
                                                // table changes no TVR bits.
                                                tpk = new RecordTag(null, "[Warning] - Public Date not found in base of Public keys", null);
                                                tpk.lenTag = null;
                                                tpk.right = false;
                                                tpk.failed = "";
                                                tpk.imInd = (int)RecordTag.INCON.WARNING;
                                                testData.AddChild(tpk);
                                            }
                                        }
                                        else
                                        {
                                            // Each error report here calls TREE.checkNode for the
                                            // section and then indexes the path "Приложение" →
                                            // "Offline Data Authentication" by name; a missing
                                            // node in that path makes the indexer return null and
                                            // the Add call throw.
                                            TREE.checkNode("Offline Data Authentication");
                                            TreeNode addNodeError = new TreeNode("[Failed] Ошибка расшифровки сертификата Issuer");
                                            addNodeError.ImageIndex = 1;
                                            // ImageIndex 1 marks failures and 2 warnings among
                                            // these added nodes; the final "none supported" note
                                            // uses 0.
                                            TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                                            if (AIP[1] == '1')
                                            {
                                                b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                            }
                                            if (AIP[2] == '1')
                                            {
                                                b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                            }
                                            if (AIP[7] == '1')
                                            {
                                                b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                            }
                                        }
                                    }
                                    else if (iss.Length != k.Length)
                                    {
                                        TREE.checkNode("Offline Data Authentication");

                                        TreeNode eSL = new TreeNode("[Failed] Длина ключа(Public CA Key) не совпадает с длинной Issuer сертификата");
                                        eSL.ImageIndex = 1;
                                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(eSL);

                                        eSL = new TreeNode("[Warning] Длина тега 90 = " + Functions.IntToHexString(iss.Length / 2) + " (DEC=" + (iss.Length / 2).ToString() +
                                                                                                             " BIT=" + ((iss.Length / 2) * 8).ToString() + ")");
                                        eSL.ImageIndex = 2;
                                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(eSL);

                                        eSL = new TreeNode("[Warning] Длина Public CA Key = " + Functions.IntToHexString(k.Length / 2) + " (DEC=" + (k.Length / 2).ToString() +
                                                                                                     " BIT=" + ((k.Length / 2) * 8).ToString() + ")");
                                        eSL.ImageIndex = 2;
                                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(eSL);

                                        // Only the first 120 hex digits of the modulus go into the
                                        // node text; the rest is kept in the node's Tag.
                                        eSL = new TreeNode("[Warning] Public CA Key = " + Global.SubstringN(k, 0, 120) + "(...)");
                                        eSL.Tag = Global.SubstringN(k, 120);
                                        eSL.ImageIndex = 2;
                                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(eSL);

                                        eSL = new TreeNode("[Warning] Index = " + caKeyIndex);
                                        eSL.ImageIndex = 2;
                                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(eSL);
                                        if (AIP[1] == '1')
                                        {
                                            b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                        }
                                        if (AIP[2] == '1')
                                        {
                                            b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                        }
                                        if (AIP[7] == '1')
                                        {
                                            b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                        }
                                    }
                                    else
                                    {
                                        // With no RSA output and equal lengths, the cause is
                                        // reported as an unknown internal error.
                                        TREE.checkNode("Offline Data Authentication");
                                        TreeNode addNodeError = new TreeNode("[Failed] Неизвесная ошибка внутренней функции");
                                        addNodeError.ImageIndex = 1;
                                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);
                                        if (AIP[1] == '1')
                                        {
                                            b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                        }
                                        if (AIP[2] == '1')
                                        {
                                            b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                        }
                                        if (AIP[7] == '1')
                                        {
                                            b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                        }
                                    }
                                }
                                else
                                {
                                    // Reached when 90 or 9F32 is missing or occurs more than once.
                                    TREE.checkNode("Offline Data Authentication");

                                    TreeNode addNodeError = new TreeNode("[Failed] Теги 90 или 9F32 не найдены, либо найдены в нескольких экземплярах");
                                    addNodeError.ImageIndex = 1;
                                    TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                                    if (AIP[1] == '1')
                                    {
                                        b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                    }
                                    if (AIP[2] == '1')
                                    {
                                        b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                    }
                                    if (AIP[7] == '1')
                                    {
                                        b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                    }
                                }
                            }
                            else
                            {
                                // The table had an entry for this RID and index, but its modulus
                                // was empty or a sentinel.
                                TREE.checkNode("Offline Data Authentication");

                                TreeNode addNodeError = new TreeNode("[Failed] В базе отсутствует нужный PublicKey");
                                addNodeError.ImageIndex = 1;
                                TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                                addNodeError = new TreeNode("[Warning] Index = " + caKeyIndex);
                                addNodeError.ImageIndex = 2;
                                TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                                if (AIP[1] == '1')
                                {
                                    b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                }
                                if (AIP[2] == '1')
                                {
                                    b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                                }
                                if (AIP[7] == '1')
                                {
                                    b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                                }
                            }
                        }
                        else
                        {
                            // The table returned nothing for this RID and key index.
                            TREE.checkNode("Offline Data Authentication");

                            TreeNode addNodeError = new TreeNode("[Failed] В базе отсутствует нужный PublicKey");
                            addNodeError.ImageIndex = 1;
                            TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                            addNodeError = new TreeNode("[Warning] Index = " + caKeyIndex);
                            addNodeError.ImageIndex = 2;
                            TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                            if (AIP[1] == '1')
                            {
                                b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                            }
                            if (AIP[2] == '1')
                            {
                                b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                            }
                            if (AIP[7] == '1')
                            {
                                b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                            }
                        }
                    }
                    else if (transactionType == "OnlineVISA" || transactionType == "OnlineUPI")
                    {
                        // Only for these two transaction types an empty key index shows a message
                        // and sets Global.stopRun to false; other types pass on with no report.
                        MessageBox.Show("Данный режим транзакции не поддерживается");
                        Global.stopRun = false;
                    }
                }
                else
                {
                    // Reached when tag 8F is missing, empty or duplicated. Tags 90 and 9F32 are
                    // read from their first entries, so both must be in TREE.
                    string tag90 = TREE.findTag("90")[0].valTag;
                    string sdaExp = TREE.findTag("9F32")[0].valTag;
                    if (tag90 == null)
                    {
                        TREE.checkNode("Offline Data Authentication");

                        TreeNode addNodeError = new TreeNode("[Failed] Тег 90 (Issuer Public Key Certificate) не вернулся с карты");
                        addNodeError.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                        if (AIP[1] == '1')
                        {
                            b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                        }
                        if (AIP[2] == '1')
                        {
                            b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                        }
                        if (AIP[7] == '1')
                        {
                            b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                        }
                    }
                    else if (sdaExp == null)
                    {
                        TREE.checkNode("Offline Data Authentication");

                        TreeNode addNodeError = new TreeNode("[Failed] Тег 9F32 (Issuer Public Key Exponent) не вернулся с карты");
                        addNodeError.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                        if (AIP[1] == '1')
                        {
                            b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                        }
                        if (AIP[2] == '1')
                        {
                            b1 = Global.SubstringN(b1, 0, 4) + '1' + Global.SubstringN(b1, 5);
                        }
                        if (AIP[7] == '1')
                        {
                            b1 = Global.SubstringN(b1, 0, 5) + '1' + Global.SubstringN(b1, 6);
                        }
                    }
                    else
                    {
                        // Certificate data exists but there is no key index: TSI index 0 ("offline
                        // data authentication was performed") is set and no TVR failure bit.
                        b2 = '1' + Global.SubstringN(b2, 1);

                        TREE.checkNode("Offline Data Authentication");

                        TreeNode addNodeError = new TreeNode("[Failed] На карте отсутствует индекс публичного ключа");
                        addNodeError.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);
                    }
                }
            }
            else
            {
                // No method supported: an informational node is added and TVR index 0 ("offline
                // data authentication was not performed") is set.
                TREE.checkNode("Offline Data Authentication");

                TreeNode addNodeError = new TreeNode("Ни одна аутентификация не поддерживается");
                addNodeError.ImageIndex = 0;
                TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);

                b1 = '1' + Global.SubstringN(b1, 1);
            }
            // PadLeft keeps at least 10 hex digits for the 5-byte TVR and 4 for the 2-byte TSI.
            tvr.valTag = Functions.BitStringToHexString(b1).PadLeft(10, '0');
            tsi.valTag = Functions.BitStringToHexString(b2).PadLeft(4, '0');
        }

        /// <summary>
        /// Checks the signed static application data (tag 93) with the issuer key that verifSDA
        /// stored in pk. concat is the static data to authenticate, supplied by the caller and
        /// hashed after the recovered fields. Outputs: sert is tag 93, key the issuer modulus,
        /// recResp the parsed data, testData the hash nodes. Each failure sets only TVR index 1
        /// (SDA failed).
        /// </summary>
        public void retrSDA(RecordTag tvr, RecordTag tsi, string concat, string aid, out string sert, out string key, out CreateTree recResp, out TreeNode<RecordTag> testData)
        {
            string b1 = Functions.HexStringToBitString(tvr.valTag);

            string b2 = Functions.HexStringToBitString(tsi.valTag);

            testData = null;

            sert = null;
            key = null;

            recResp = null;

            // Unlike verifSDA there is no fallback: tag 82 must be in TREE.
            string AIP = Functions.HexStringToBitString(TREE.findTag("82")[0].valTag);

            // Set up front for every path: TVR index 0 cleared and TSI index 0 set, since SDA is
            // attempted.
            b1 = '0' + Global.SubstringN(b1, 1);
            b2 = '1' + Global.SubstringN(b2, 1);

            // Tag 93 must occur exactly once and be non-empty.
            if (TREE.findTag("93").Count == 1 && TREE.findTag("93")[0].isEmpty == false)
            {
                string iss = TREE.findTag("93")[0].valTag;
                sert = iss;
                string k;
                // getIssKey returns the stored modulus and gives the exponent through k; an empty
                // result means verifSDA stored no key. The exponent is parsed as hex, so "03"
                // gives 3 and "010001" gives 65537.
                if (pk.getIssKey(out k) != "")
                {
                    key = pk.getIssKey(out k);
                    string output = Functions.ByteArrayToHexString(CryptoPublic.EncryptRSAPublic(Functions.HexStringToByteArray(iss), Functions.HexStringToByteArray(pk.getIssKey(out k)), Convert.ToUInt32(k, 16)));

                    if (output != null)
                    {
                        // The "sda" mode parses the recovered data as signed static application
                        // data; root.Value.right picks the hash check or the bare failure mark.
                        recResp = new CreateTree(output, "sda", tvr, tsi);
                        if (recResp.root.Value.right)
                        {
                            testData = new TreeNode<RecordTag>();

                            string concat1 = "";
                            // Children 1 through 4 of the parsed data are joined in order and
                            // concat is appended; child 0 and later children are not hashed.
                            for (int i = 1; i < 5; i++)
                            {
                                concat1 = concat1 + recResp.root.Children[i].Value.valTag;
                            }
                            concat1 = concat1 + concat;

                            RecordTag tch = new RecordTag(concat1, "Hash Input", null);
                            testData.AddChild(tch);

                            // The SHA-1 result is compared as hex text with "Hash Result", so
                            // letter case has to match on both sides.
                            string sha1_Hash = Functions.ByteArrayToHexString(CryptoPublic.GetSha1(Functions.HexStringToByteArray(concat1)));

                            string cert_Hash = recResp.findForNameTag("Hash Result").Value.valTag;

                            if (sha1_Hash == cert_Hash)
                            {
                                tch = new RecordTag(sha1_Hash, "Calculated Hash", null);
                                testData.AddChild(tch);
                            }
                            else
                            {
                                tch = new RecordTag(sha1_Hash, "[Failed] Hash calculated:", null);
                                tch.right = false;
                                tch.failed = "Hash calculated: " + sha1_Hash;
                                tch.imInd = (int)RecordTag.INCON.ERROR;
                                testData.AddChild(tch);

                                tch = new RecordTag(cert_Hash, "Hash from certificate:", null);
                                tch.right = true;
                                tch.failed = "";
                                tch.imInd = (int)RecordTag.INCON.NONE;
                                testData.AddChild(tch);

                                // Only the SDA bit changes here, and only when the AIP marks SDA
                                // supported; DDA and CDA bits are left as they were.
                                if (AIP[1] == '1')
                                {
                                    b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                                }
                            }
                        }
                        else
                        {
                            // A failed parse sets the same bit without adding an error node.
                            if (AIP[1] == '1')
                            {
                                b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                            }
                        }
                    }
                    else
                    {
                        // No RSA output is reported as a length mismatch between issuer key and
                        // tag 93; TVR index 1 is set whatever the AIP says.
                        TREE.checkNode("Offline Data Authentication");

                        b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);
                        TreeNode addNodeError = new TreeNode("[Failed] Длина ключа (Issuer) не совпадает с длинной SDA сертификата");
                        addNodeError.ImageIndex = 1;
                        TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);
                    }
                }
                else
                {
                    // No stored issuer key, for example when verifSDA did not reach pk.setIssKey:
                    // TVR index 1 is set.
                    b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);

                    TREE.checkNode("Offline Data Authentication");

                    TreeNode addNodeError = new TreeNode("[Failed] Не найден ключ Issuer");
                    addNodeError.ImageIndex = 1;
                    TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);
                }
            }
            else
            {
                // Tag 93 missing, empty or duplicated: TVR index 1 is set and the missing tag is
                // reported.
                b1 = Global.SubstringN(b1, 0, 1) + '1' + Global.SubstringN(b1, 2);

                TREE.checkNode("Offline Data Authentication");

                TreeNode addNodeError = new TreeNode("[Failed] Не найден тег Signed Static Application Data для SDA (93)");
                addNodeError.ImageIndex = 1;
                TREE.root.Nodes["Приложение"].Nodes["Offline Data Authentication"].Nodes.Add(addNodeError);
            }

            // Same write-back and padding as in verifSDA: 10 hex digits for TVR and 4 for TSI.
            tvr.valTag = Functions.BitStringToHexString(b1).PadLeft(10, '0');
            tsi.valTag = Functions.BitStringToHexString(b2).PadLeft(4, '0');
        }
        #endregion
    }
}
