using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Windows.Forms;
using EMVCheckKNew2018;
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;

/// <summary>
/// A card check started behind the licence check (its stand-in always refuses): the preparation of runCheck,
/// then what OperationTransaction calls after HASPRead, on the GUI thread. Dialogs take the given field values
/// in turn, the rest keep their defaults.
/// </summary>
public static class Card
{
    public static EMVCheckMainForm F;
    static AppFixture app;

    public static string run(AppFixture app, string card, string type, string cl, string rid, int num, Action<selApp> rest = null, params string[] fields)
    {
        Card.app = app;
        F = app.Form;
        Ui.Reset();
        Queue<string> q = new Queue<string>(fields);
        // Handlers left unused stay registered until the next Reset.
        for (int i = 0; i < 20; i++) // more dialogs than any check opens; a refused one is closed (the check stops)
            Ui.Answer<SimpleDialog>(d =>
            {
                foreach (TextBox t in boxes(d))
                {
                    // Values are dealt to text boxes in order, across all dialogs. A null value,
                    // or an empty queue, leaves the box's default.
                    string v = q.Count > 0 ? q.Dequeue() : null;
                    if (v != null) t.Text = v;
                }
                Ui.Ok(d);
                // A refused dialog stays open after OK, so it is closed here; the modal call then
                // returns and the check stops.
                if (d.Visible) d.Close();
            });
        app.Do(() =>
        {
            F.transactionType = type; F.typeCl = cl; F.rid = rid; F.nameButton = type;
            F.globalNull();
            F.numTreeSave++;
            app.Get<MyTreeView>("treeView1").Nodes.Clear();
            app.Get<TreeView>("myTreeView1").Nodes.Clear();
            F.TREE = null;
            F.concat = "";
            F.cardReader.contact = cl == "Contact";
            // The reader whose name ends in " " + card is used. If none matches, the name is
            // built, which lets profiles made by without/plus be used. Two matches throw.
            string reader = app.Get<ComboBox>("comboBox1").Items.Cast<string>().SingleOrDefault(r => r.EndsWith(" " + card)) ?? "EMVCheck Sim " + card;
            selApp sa;
            F.OperationSelect(num, reader, out sa);
            // Each step may set stopRun; later steps need what the earlier ones put in the tree.
            if (Global.stopRun) return;
            F.OperationGPO(num);
            if (Global.stopRun) return;
            (rest ?? (s => transaction(s, num)))(sa);
            // refreshTree has to run before the tree text is read.
            if (F.TREE != null) F.TREE.refreshTree();
        });
        return Ui.Text(app.Get<MyTreeView>("treeView1").Nodes);
    }

    static IEnumerable<TextBox> boxes(Control c)
    {
        foreach (Control k in c.Controls)
        {
            if (k is TextBox) yield return (TextBox)k;
            foreach (TextBox t in boxes(k)) yield return t;
        }
    }

    /// <summary>The default case of OperationTransaction: the Offline/Online/EMV/MagS checks</summary>
    public static void transaction(selApp sa, int num)
    {
        F.OperationRR(sa);
        if (Global.stopRun) return;
        if (F.transactionType == "OnlineVISA" || F.transactionType == "OnlineUPI")
        {
            // Cards name the cryptogram tag differently. With neither name present, ac[0] throws.
            List<RecordTag> ac = F.TREE.findTagName("TC or ARQC");
            if (ac.Count == 0) ac = F.TREE.findTagName("Application Cryptogram (AC)");
            string iaud;
            TreeNode node;
            F.CryptKeysAC1(ac[0].valTag, out iaud, F.TREE.findTag("9F10", "Issuer Application Data")[0].valTag, out node);
            F.TREE.fillingOutput(node, "Start Transaction");
        }
        // MagS ends after the dCVV check, with no ODA or GENERATE AC.
        if (F.transactionType == "MagS")
        {
            F.dCVVCheck();
            return;
        }
        List<string> adata;
        string macl, label;
        F.OperationODA(sa, num);
        if (Global.stopRun) return;
        F.OperationOpt();
        if (Global.stopRun) return;
        F.OperationAC(sa, out adata, out macl, out label);
        F.TREE.sortTags();
    }

    /// <summary>The script cases EMV4-EMV7 after GENERATE AC: MAC (and PIN block) with the mode's keys, the command to the card</summary>
    public static void script(selApp sa, string p1p2 = null, string value = "", string pin = null)
    {
        List<string> adata;
        string macl, label, resp, name;
        F.OperationRR(sa);
        if (Global.stopRun) return;
        F.OperationAC(sa, out adata, out macl, out label);
        if (Global.stopRun) return;
        // Radio buttons 1 to 3 give index 0 to 2: clear, hsm, sf, with the key table at the same
        // index. If none is checked, First throws.
        int m = Enumerable.Range(1, 3).First(i => app.Get<RadioButton>("radioButton" + i).Checked) - 1;
        string mode = new[] { "clear", "hsm", "sf" }[m];
        DataTable keys = new[] { Global.dictTableKBC, Global.dictTableHSM, Global.dictTableSF }[m];
        CryptoClass cc = Global.cryptographia;
        cc.typeKeys = mode;
        string pan = F.TREE.findTag("5A")[0].valTag, psn = F.TREE.findTag("5F34")[0].valTag, atc = F.TREE.findTag("9F36")[0].valTag, type = F.transactionType, mac;
        // CLA is 84 for RID A000000004 and 04 for any other RID.
        string cla = F.rid == "A000000004" ? "84" : "04";
        TreeNode node;
        if (type == "EMV4")
        {
            // Clear block for PIN "4321" with CLA 04: "0" + "4" + "4321FFFFFFFFFF", which is 16
            // hex digits. In hsm mode the PIN is passed as given.
            string block = mode == "hsm" ? pin : (cla == "84" ? "2" : "0") + pin.Length.ToString("X") + pin.PadRight(14, 'F');
            mac = cc.calculateEncPin(pan, psn, atc, macl, keys, block, out value, out resp, out node);
            if (mode == "hsm") value = Global.SubstringN(mac, 16);
        }
        else
            mac = cc.calculateMac(type == "EMV5" ? "84240000" : cla + (type == "EMV6" ? "DA" + p1p2 : "DC" + p1p2), pan, psn, atc, macl, null, keys, value, out node);
        F.TREE.fillingOutput(node, "Script");
        // Keeps macLen bytes of the MAC, two hex digits per byte, after the data.
        string data = value + Global.SubstringN(mac, 0, 2 * Convert.ToInt32(cc.keySet.macLen));
        if (type == "EMV4") F.cardReader.ChangePin(data, F.rid, out resp, out name);
        else if (type == "EMV5") F.cardReader.UnblockPin(data, F.rid, out resp, out name);
        else if (type == "EMV6") F.cardReader.PutData(p1p2, data, out resp, out name);
        else F.cardReader.UpdateRecord(p1p2, data, out resp, out name);
        F.TREE.fillingTree(new TreeNode<RecordTag>(new RecordTag { numTag = resp, imInd = 0 }), name, type, resp, null);
    }

    /// <summary>A card of its own (its reader is not in the lists): the card's profile without these tags in its data and records</summary>
    public static string without(AppFixture app, string card, params string[] tags)
    {
        XElement x = XElement.Load(Path.Combine(app.RunDir, "Cards", card + ".xml"));
        // A Data line is dropped when its first word is one of the tags; a record drops the tokens
        // equal to a tag.
        x.Element("Data").Value = string.Join("\n", x.Element("Data").Value.Split('\n').Where(l => !tags.Contains(l.Trim().Split(' ')[0])));
        foreach (XElement r in x.Elements("Record"))
            r.Value = string.Join(" ", r.Value.Split(' ').Where(t => !tags.Contains(t)));
        // The name comes from the tags, so the same call rewrites the same file.
        string name = card + "Without" + string.Join("", tags);
        x.Save(Path.Combine(app.RunDir, "Cards", name + ".xml"));
        return name;
    }

    /// <summary>A card of its own: the card's profile with these data lines ("tag value") added</summary>
    public static string plus(AppFixture app, string card, params string[] lines)
    {
        XElement x = XElement.Load(Path.Combine(app.RunDir, "Cards", card + ".xml"));
        x.Element("Data").Value += string.Join("\n", lines) + "\n";
        string name = card + "With" + string.Join("", lines.Select(l => l.Split(' ')[0]));
        x.Save(Path.Combine(app.RunDir, "Cards", name + ".xml"));
        return name;
    }

    /// <summary>Runs act with one cell of a table changed (after the check's start, which reloads the tables), then restores it</summary>
    public static void with(DataTable t, string keyCol, string key, string col, string value, Action act)
    {
        // Both the key column and the key are compared as strings. A missing key makes First
        // throw.
        DataRow r = t.Rows.Cast<DataRow>().First(x => (string)x[keyCol] == key);
        object old = r[col];
        r[col] = value;
        // The cell is restored in finally, even when act fails an assertion.
        try { act(); }
        finally { r[col] = old; }
    }

    /// <summary>The first node below the root whose text starts with name, with its subtree (lines of Ui.Text)</summary>
    public static string node(string tree, string name)
    {
        string[] l = tree.Split('\n');
        // The search starts at index 1, so the root line is never matched.
        int i = Array.FindIndex(l, 1, x => x.TrimStart().StartsWith(name));
        if (i < 0) return "";
        Func<string, int> pad = x => x.Length - x.TrimStart().Length;
        // The subtree is every following line indented deeper than the match. Example: "A\n  B\nC"
        // gives "A\n  B" for name "A".
        return string.Join("\n", l.Skip(i).TakeWhile((x, k) => k == 0 || pad(x) > pad(l[i])));
    }
}
