/*
 * Runs complete card checks through Card.run on the card files and asserts on three things: the
 * text tree it returns, the tag tree on F (F.TREE.findTag) and the messages collected in
 * Ui.Messages. Most tests pass an action that replaces the default run of form operations. That
 * lets a test change a tag between reading records (OperationRR) and a later step such as ODA,
 * VERIFY or the option checks, then read the effect from the TVR (tag 95). The "app" collection
 * keeps these tests from running in parallel with the other classes that change the same shared
 * Global tables and radio buttons.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Xml.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using EMVCheckKNew2018;
using EMVCheckKNew2018.InfoClasses;
using EMVCheckKNew2018.Tree;
using Xunit;

/// <summary>
/// The card checks (JOBS.md 14-33) with clear keys on the stand-in cards, started behind the licence check (Card.run).
/// </summary>
[Collection("app")]
public class CardCheckTests
{
    /// <summary>
    /// Collection fixture shared by every test class in "app"; it finds controls by name (Get),
    /// clicks buttons and runs actions through Do.
    /// </summary>
    readonly AppFixture app;
    /// <summary>
    /// Read through Card on each use rather than stored, so it always follows the form Card.F
    /// refers to at that moment.
    /// </summary>
    static EMVCheckMainForm F => Card.F;

    public CardCheckTests(AppFixture app)
    {
        this.app = app;
        // xUnit builds a new instance for each test, so every test here starts in radioButton1's
        // mode, whatever the previous test left selected.
        app.Do(() => app.Get<RadioButton>("radioButton1").Checked = true);
    }

    [Fact]
    public void ReadingFillsTreeWithCardTagsAndCvr()
    {
        // The action only reads records, so the asserted tags come from the card file without any
        // later step changing them.
        Card.run(app, "VisaContactless", "OnlineVISA", "ContactLess", "A000000003", 2, sa => F.OperationRR(sa));
        Assert.Equal("4761739001010135", F.TREE.findTag("5A")[0].valTag);
        Assert.Equal("2000", F.TREE.findTag("82")[0].valTag);
        Assert.Equal("0801010110010100", F.TREE.findTag("94")[0].valTag);
        string iad = F.TREE.findTag("9F10")[0].valTag;
        // In a Visa IAD the CVR follows the length byte, the derivation key index and the
        // cryptogram version, so it starts 6 hex characters in and is 4 bytes (8 hex characters)
        // long.
        Assert.Equal(Global.SubstringN(iad, 6, 8), Global.CVR.valTag);
        // The extracted CVR is also added to the tree under its own tag number, so findTag finds
        // it there with the same value.
        Assert.Equal(Global.CVR.valTag, F.TREE.findTag(Global.CVR.numTag)[0].valTag);
    }

    [Fact]
    public void CheckOfAnotherSchemeStops()
    {
        // A MasterCard RID (A000000004) is used against a Visa card file, so the check stops
        // before producing any tree text.
        string tree = Card.run(app, "VisaContactless", "Offline", "ContactLess", "A000000004", 1);
        Assert.True(Global.stopRun);
        Assert.Equal("", tree);
        // Assert.Single also proves that exactly one message was raised, and that it is the
        // card-type error.
        Assert.StartsWith("Ошибка!: Проверка не предназначена для этого типа карт", Assert.Single(Ui.Messages));
    }

    /// <summary>
    /// rid null selects the contact interface with num 0; oda names the method expected to pass in
    /// the ODA node; crypt requires every recomputed cryptogram to match; shows is an extra regex.
    /// For example, the EMV row must show tag 9F17 with value 03 and status [0].
    /// </summary>
    [Theory]
    [InlineData("VisaContact", "EMV", null, 0, "DDA", false, @"9F17 - .* : 03 \[0\]")]
    [InlineData("VisaContact", "Offline", null, 0, "DDA", true, null)]
    [InlineData("VisaContact", "Online", null, 0, null, true, @"EXTERNALAUTHENTICATE \[5\]")]
    [InlineData("MasterCardContactless", "Offline", "A000000004", 1, "CDA", true, null)]
    [InlineData("MasterCardContactless", "Online", "A000000004", 1, null, true, null)]
    [InlineData("VisaContactless", "Offline", "A000000003", 1, "DDA", false, null)]
    [InlineData("VisaContactless", "OnlineVISA", "A000000003", 2, null, true, null)]
    [InlineData("VisaContactless", "OnlineVISA", "A000000003", 3, "DDA", true, null)]
    [InlineData("MirContactless", "Offline", "A000000658", 1, "CDA", true, null)]
    [InlineData("MirContactless", "Online", "A000000658", 1, null, true, null)]
    [InlineData("UnionPayContactless", "Offline", "A000000333", 1, "DDA", true, null)]
    [InlineData("UnionPayContactless", "Online", "A000000333", 1, null, true, null)]
    [InlineData("UnionPayContactless", "OnlineUPI", "A000000333", 2, null, true, null)]
    [InlineData("UnionPayContactless", "OnlineUPI", "A000000333", 4, "DDA", true, null)]
    [InlineData("AmexContactless", "Offline", "A000000025", 1, "CDA", true, null)]
    [InlineData("AmexContactless", "Online", "A000000025", 1, null, true, null)]
    [InlineData("AmexContactless", "MAGAMEX", "A000000025", 1, null, true, null)]
    [InlineData("JcbContactless", "Offline", "A000000065", 1, "SDA", false, null)]
    public void CardCheckPasses(string card, string type, string rid, int num, string oda, bool crypt, string shows)
    {
        // The interface string comes from rid alone: contact cards carry no RID here.
        string tree = Card.run(app, card, type, rid == null ? "Contact" : "ContactLess", rid, num);
        // A passing check raises no message box at all; any warning or error would appear in
        // Ui.Messages.
        Assert.Empty(Ui.Messages);
        if (oda != null) odaPassed(tree, oda);
        if (crypt) cryptogramsVerified(tree);
        if (shows != null) Assert.Matches(shows, tree);
    }

    [Fact]
    public void MagStripeCvc3IsVerified()
    {
        string tree = Card.run(app, "MasterCardContactless", "MagS", "ContactLess", "A000000004", 1);
        string t1 = F.TREE.findTag("9F60")[0].valTag, t2 = F.TREE.findTag("9F61")[0].valTag;
        // The calculated CVC3 for each track must equal the card's own 9F60 (track 1) or 9F61
        // (track 2) value, spaced by addSpaceToHex, with status [0]. A mismatch would change
        // either the value or the status.
        Assert.Matches(@"\n +CVC3 Track 1 Calculated +: " + Global.addSpaceToHex(t1) + @" \[0\]", tree);
        Assert.Matches(@"\n +CVC3 Track 2 Calculated +: " + Global.addSpaceToHex(t2) + @" \[0\]", tree);
    }

    [Theory]
    [InlineData("56")]
    [InlineData("9F6B")]
    public void MagStripeWithoutTrackDataWarns(string track)
    {
        // With either track tag (56 or 9F6B) removed from the card, the warning goes into the tree
        // with status [2] rather than into a message box.
        string tree = Card.run(app, Card.without(app, "MasterCardContactless", track), "MagS", "ContactLess", "A000000004", 1);
        Assert.Empty(Ui.Messages);
        Assert.Contains("[Warning] Отсутствуют необходимые данные! [2]", tree);
    }

    [Fact]
    public void PlaintextPinIsVerified()
    {
        // operationVerify alone is enough here, with PIN 1234. P2 80 is the plaintext PIN form, so
        // no key recovery is needed first.
        string verify = Card.node(Card.run(app, "VisaContact", "EMV1", "Contact", null, 0, sa => F.operationVerify(), "1234"), "VERIFY");
        Assert.Contains("P2    = 80 (Plaintext PIN)", verify);
        Assert.Contains("\n      Код ответа: 9000 [0]", verify);
    }

    [Fact]
    public void WrongPinCountsTriesDown()
    {
        // PINs 1111 and 4321 are both wrong. An ISO 7816 status of 63Cx gives the tries left, so
        // the first VERIFY leaves 2 and the second leaves 1. The lazy (.*\n)*? keeps each status
        // inside the nearest VERIFY block, so the order is checked too.
        string tree = Card.run(app, "VisaContact", "EMV1", "Contact", null, 0, sa => { F.operationVerify(); F.operationVerify(); }, "1111", "4321");
        Assert.Matches(@"VERIFY \[2\]\n(.*\n)*? +\[Warning\] Код ответа: 63C2 \[2\]\n +VERIFY \[2\]\n(.*\n)*? +\[Warning\] Код ответа: 63C1 \[2\]", tree);
    }

    [Fact]
    public void EncipheredPinIsVerified()
    {
        // Records are read and ODA runs before VERIFY because the enciphered PIN (P2 88) is
        // encrypted under the card's public key, which ODA recovers from the certificates.
        string tree = Card.run(app, "VisaContact", "EMV2", "Contact", null, 0, sa =>
        {
            F.OperationRR(sa);
            F.OperationODA(sa, 0);
            F.operationVerify();
        }, "1234");
        string verify = Card.node(tree, "VERIFY");
        Assert.Contains("P2    = 88 (Enciphered PIN)", verify);
        Assert.Contains("\n      Код ответа: 9000 [0]", verify);
        // the block the card deciphers: 7F, PIN block, challenge, then random padding (not zeros)
        TreeNode command = all(app.Get<MyTreeView>("treeView1").Nodes).First(n => n.Text.StartsWith("Command: 00200088"));
        // Long node text is cut to "(...)", and the full text is kept in Tag, so replacing it
        // restores the data. The prefix is CLA 00, INS 20, P1 00, P2 88 and Lc 60, and 0x60 = 96
        // bytes = 192 hex characters.
        string data = command.Text.Replace("(...)", (string)command.Tag).Substring("Command: 0020008860".Length, 192);
        // The ICC key's private exponent d and modulus n come from the keys file, so the test can
        // decipher what the card would decipher.
        XElement icc = XElement.Load(Path.Combine(app.RunDir, "Cards", "TestKeys.xml")).Elements("Key").Single(k => (string)k.Attribute("name") == "ICC");
        // RSA decryption: data^d mod n. BigInteger.ToByteArray is little-endian, so the bytes are
        // reversed to big-endian and leading zero bytes (including a sign byte) are dropped.
        byte[] block = BigInteger.ModPow(number(data), number((string)icc.Attribute("d")), number((string)icc.Attribute("n"))).ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
        Assert.Equal(0x7F, block[0]);
        // The header 7F plus an 8-byte PIN block plus an 8-byte challenge make 17 bytes, so the
        // padding starts at index 17 and must hold at least one non-zero byte.
        Assert.Contains(block.Skip(17), b => b != 0);
    }

    /// <summary>
    /// The leading "0" keeps the value positive: HexNumber parsing treats a first digit of 8 to F
    /// as a negative two's-complement number.
    /// </summary>
    static BigInteger number(string hex) { return BigInteger.Parse("0" + hex, NumberStyles.HexNumber); }

    /// <summary>
    /// Flattens depth-first, with each node before its children, so nested command nodes are
    /// searched as well as top-level ones.
    /// </summary>
    static IEnumerable<TreeNode> all(TreeNodeCollection nodes) { return nodes.Cast<TreeNode>().SelectMany(n => new[] { n }.Concat(all(n.Nodes))); }

    [Fact]
    public void IcvvFromTrack2IsVerified()
    {
        // the card's iCVV (service code 999) sits in track 2 after PVKI and PVV: ...D 3012 201 0 0000 263...
        string tree = Card.run(app, "VisaContact", "ICVV", "Contact", null, 0, sa =>
        {
            F.OperationRR(sa);
            // The dialog starts from track 2 (tag 57). Card.run is given two nulls and then 999
            // and 263, and the assertion expects exactly these service code and CVV values in the
            // ICVV result.
            WindowEnterCVV w = new WindowEnterCVV("ICVV", F.TREE.findTag("57")[0].valTag);
            w.ShowDialog();
            string cvv;
            TreeNode node;
            // Selects clear keys, so checkCVV takes the CVV key from dictTableKBC rather than from
            // an HSM.
            Global.cryptographia.typeKeys = "clear";
            Global.cryptographia.checkCVV("ICVV", w.pan.Text, w.date.Text, w.service.Text, w.cvv.Text, Global.dictTableKBC, out cvv, out node);
            // The result node is added to the tree root; otherwise it would not appear in the text
            // Card.run returns.
            F.TREE.root.Nodes.Add(node);
        }, null, null, "999", "263");
        Assert.Matches(@"Расчет ICVV \[0\]\n +PAN +: 4761739001010010 \[-1\](.*\n)*? +Рассчитанный CVV +: 263 \[0\]", tree);
    }

    [Fact]
    public void GetDataShowsTheCardValue()
    {
        string tree = Card.run(app, "VisaContact", "EMV3", "Contact", null, 0, sa =>
        {
            string resp, com, value = F.cardReader.GetData("9F17", out resp, out com);
            // The value is parsed with the Visa tag table, so 9F17 gets its name in the tree. It
            // is added under GETDATA together with the command and the response.
            F.TREE.addList(new CreateTree(value, F.rid, TagsVisa.getTableVisa()).root, com, "GETDATA", resp, null, true, true, false);
        });
        // The GET DATA command is CLA 80, INS CA, P1P2 9F17, Le 00, and the value read must be 03
        // with status [0].
        Assert.Matches(@"GETDATA \[5\]\n +Command: 80CA9F1700 \[5\]\n(.*\n)*? +9F17 - .* : 03 \[0\]", tree);
    }

    [Theory]
    [InlineData("EMV4", null, null, "VisaContact", null)]
    [InlineData("EMV5", null, null, "VisaContact", null)]
    [InlineData("EMV6", "9F58", "05", "VisaContact", null)]
    [InlineData("EMV7", "010C", "7003DF0101", "VisaContact", null)]
    [InlineData("EMV7", "010C", "7003DF0101", "AmexContactless", "A000000025")]
    public void ScriptIsAcceptedByTheCard(string type, string p1p2, string value, string card, string rid)
    {
        string pinOk = null;
        string tree = Card.run(app, card, type, rid == null ? "Contact" : "ContactLess", rid, rid == null ? 0 : 1, sa =>
        {
            // value ?? "" turns a missing value into empty script data. 4321 is handed to
            // Card.script with every script type.
            Card.script(sa, p1p2, value ?? "", "4321");
            string name;
            // Only for EMV4, a plaintext VERIFY (P2 80) with 4321 must then answer 9000, showing
            // that the card accepts the PIN the script was given.
            if (type == "EMV4") F.cardReader.Verify("4321", "80", out pinOk, out name);
        });
        // The script's own node, named after the type with status [5], must hold the card's 9000
        // reply.
        Assert.Contains("\n      Код ответа: 9000 [0]", Card.node(tree, type + " [5]"));
        if (type == "EMV4") Assert.Equal("9000", pinOk);
    }

    [Fact]
    public void WrongMasterKeyFailsTheCryptogram()
    {
        // Card.with is given the KBC table, the BIN 476173 row and a different KEY_AC, and runs
        // the transaction inside it, so the cryptogram is recomputed with a key the card did not
        // use.
        string tree = Card.run(app, "VisaContact", "Online", "Contact", null, 0, sa =>
            Card.with(Global.dictTableKBC, "BIN", "476173", "KEY_AC", "0123456789ABCDEFFEDCBA9876543210", () => Card.transaction(sa, 0)));
        Assert.Matches(@"\n +\[Failed\] Посчитанная криптограмма +: \w+ \[1\]", tree);
        // The regex needs the text right after the indent, so only a line without [Failed] would
        // match; none may exist.
        Assert.DoesNotMatch(@"\n +Посчитанная криптограмма", tree);
    }

    [Fact]
    public void WrongMacKeyIsRefusedByTheCard()
    {
        string tree = Card.run(app, "VisaContact", "EMV5", "Contact", null, 0, sa =>
            Card.with(Global.dictTableKBC, "BIN", "476173", "KEY_MAC", "0123456789ABCDEFFEDCBA9876543210", () => Card.script(sa)));
        // With a different KEY_MAC the script MAC does not verify on the card, which answers 6988
        // with status [1].
        Assert.Contains("\n      [Failed] Код ответа: 6988 [1]", Card.node(tree, "EMV5 [1]"));
    }

    [Theory]
    [InlineData(256)]
    [InlineData(254)]
    public void BrokenCaKeyFailsOda(int length)
    {
        // a key that recovers no certificate, and one whose length is not the certificate's
        string modulus = new string('C', length);
        string tree = Card.run(app, "VisaContact", "Offline", "Contact", null, 0, sa =>
            Card.with(Global.dictTableKPC, "RID", "A000000003", "MODULUS", modulus, () => Card.transaction(sa, 0)));
        Assert.Contains("[Failed]", Card.node(tree, "Offline Data Authentication [1]"));
        // In TVR byte 1, 0x48 covers the SDA-failed (0x40) and DDA-failed (0x08) bits, and either
        // one being set satisfies the test.
        Assert.NotEqual(0, Convert.ToInt32(F.TREE.findTag("95")[0].valTag.Substring(0, 2), 16) & 0x48);
    }

    [Fact]
    public void SdaSignatureOfWrongLengthFailsSda()
    {
        string tree = Card.run(app, "JcbContactless", "Offline", "ContactLess", "A000000065", 1, sa =>
        {
            F.OperationRR(sa);
            RecordTag signature = F.TREE.findTag("93")[0];
            // Dropping the first 2 hex characters makes the signed static application data (93)
            // one byte shorter than the Issuer key, which the length check catches.
            signature.valTag = signature.valTag.Substring(2);
            F.OperationODA(sa, 1);
        });
        Assert.Contains("[Failed] Длина ключа (Issuer) не совпадает с длинной SDA сертификата", tree);
        // 0x40 in TVR byte 1 is the SDA-failed bit.
        Assert.NotEqual(0, Convert.ToInt32(F.TREE.findTag("95")[0].valTag.Substring(0, 2), 16) & 0x40);
    }

    [Fact]
    public void MissingCvmListSetsIccDataMissing()
    {
        // With the CVM list (8E) removed, TVR byte 1 must carry the ICC-data-missing bit, 0x20.
        Card.run(app, Card.without(app, "VisaContact", "8E"), "Offline", "Contact", null, 0);
        Assert.NotEqual(0, Convert.ToInt32(F.TREE.findTag("95")[0].valTag.Substring(0, 2), 16) & 0x20);
    }

    [Fact]
    public void UsageAbroadIsCheckedAgainstInternationalBits()
    {
        // AUC EF80: goods and cashback at home only; the terminal (9F1A 0840) is not in the issuer's country (5F28 0643)
        string tree = Card.run(app, "MasterCardContactless", "Offline", "ContactLess", "A000000004", 1, sa =>
        {
            F.OperationRR(sa);
            // The AUC is overwritten after the records are read and before ODA and the option
            // checks, which are the steps that read it.
            F.TREE.findTag("9F07")[0].valTag = "EF80";
            // The nested Card.with calls set the terminal country (9F1A) to 0840 and a non-zero
            // amount other (9F03), so both the domestic-only goods and cashback bits are tested.
            Card.with(Global.dictTableTT, "Tag", "9F1A", "Value", "0840", () =>
                Card.with(Global.dictTableTT, "Tag", "9F03", "Value", "000000000100", () => { F.OperationODA(sa, 1); F.OperationOpt(); }));
        });
        Assert.Contains("AUC, Byte 1, bit 5 = 0", tree);
        Assert.Contains("AUC, Byte 2, bit 7 = 0", tree);
        // Substring(2, 2) is TVR byte 2, and 0x10 there is the requested-service-not-allowed bit.
        Assert.NotEqual(0, Convert.ToInt32(F.TREE.findTag("95")[0].valTag.Substring(2, 2), 16) & 0x10);
    }

    [Fact]
    public void MirDataWithShortC1IsRead()
    {
        // C1 of one byte has no bit 12 (the record request that C2 names), so no record is asked for
        string tree = Card.run(app, Card.plus(app, "MirContactless", "C1 00", "C2 0C"), "Offline", "ContactLess", "A000000658", 1, sa =>
        {
            F.OperationRR(sa);
            // getDatas is called with an empty list after the records are read; the GET DATA
            // commands it sends show in the tree.
            F.getDatas(F.cardReader, sa, new List<string>());
        });
        Assert.Matches(@"GETDATA \[5\]\n +Command: 80CA00C100", tree);
        Assert.Matches(@"GETDATA \[5\]\n +Command: 80CA00C200", tree);
        Assert.DoesNotContain("READRECORDGET", tree);
    }

    [Fact]
    public void KeyOfWrongLengthFailsItsGroupAfterRefresh()
    {
        string tree = Card.run(app, "VisaContact", "Offline", "Contact", null, 0, sa =>
        {
            F.OperationRR(sa);
            RecordTag remainder = F.TREE.findTag("92")[0];
            // Cutting one byte off the Issuer Public Key Remainder (92) makes the recovered key
            // shorter than the length the certificate states.
            remainder.valTag = remainder.valTag.Substring(2);
            F.OperationODA(sa, 0);
        });
        // After OperationODA the failure must show under the KEYS group with status [1] and the
        // key value cut to "(...)".
        Assert.Matches(@"\n +KEYS \[1\]\n(.*\n)*? +\[Failed\] Issuer Public Key - Длинна ключа не совпадает с указанной : \w+\(\.\.\.\) \[1\]", tree);
    }

    /// <summary>The ODA node shows the method passed, nothing failed, and TVR byte 1 has no ODA failure bit</summary>
    static void odaPassed(string tree, string method)
    {
        string oda = Card.node(tree, "Offline Data Authentication");
        Assert.Contains("Проверка " + method + " [0]", oda);
        Assert.DoesNotContain("[Failed]", oda);
        // 0xEC masks these TVR byte 1 bits: ODA not performed (0x80), SDA failed (0x40), ICC data
        // missing (0x20), DDA failed (0x08) and CDA failed (0x04). All of them must be clear.
        Assert.Equal(0, Convert.ToInt32(F.TREE.findTag("95")[0].valTag.Substring(0, 2), 16) & 0xEC);
    }

    /// <summary>The check recomputed cryptograms, each equal to one the card gave, none failed</summary>
    public static void cryptogramsVerified(string tree)
    {
        // This collects every recomputed cryptogram that has status [0]. Each one must match an AC
        // line the card returned, and at least one must exist.
        string[] calc = Regex.Matches(tree, @"\n +Посчитанная криптограмма +: (\w+) \[0\]").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        Assert.NotEmpty(calc);
        foreach (string c in calc) Assert.Contains(" - Application Cryptogram (AC) : " + c + " [0]", tree);
        Assert.DoesNotContain("[Failed] Посчитанная криптограмма", tree);
    }
}
