/*
 * Drives the main form through the shared fixture. Before a button that opens a modal window is
 * clicked, Ui.Answer registers what to do in that window. Messages shown are read back from
 * Ui.Messages. The constructor calls Ui.Reset before each test, and the message assertions expect
 * only what that test raised. Tests that add rows to shared tables or their files remove them and
 * save again, so later tests in the collection see the same data.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EMVCheckKNew2018;
using Xunit;

/// <summary>
/// The set-up windows, the report, search, node values, about/licence/update, import and the installer.
/// </summary>
[Collection("app")]
public class WindowsTests
{
    readonly AppFixture app;
    public WindowsTests(AppFixture app) { this.app = app; Ui.Reset(); }

    /// <summary>
    /// Each case gives the button that opens the editor, the table it edits, the loader that
    /// rereads that table from its file, and one new row in column order.
    /// </summary>
    public static IEnumerable<object[]> Tables()
    {
        yield return new object[] { "button3", Global.dictTableKPC, (Action<DataTable>)LoadDict.loadPublicKeys, new object[] { "A000000999", "01", "C0FFEE", "3", "1230" } };
        yield return new object[] { "button4", Global.dictTableAL, (Action<DataTable>)LoadDict.loadAppList, new object[] { "A0000009991010", "Тест", "VISA" } };
        yield return new object[] { "button5", Global.dictTableTT, (Action<DataTable>)LoadDict.loadTermTags, new object[] { "DF7F", "0000000000", "Тест", "01", "b", "1", "" } };
    }

    [Theory]
    [MemberData(nameof(Tables))]
    public void TableEditSavedIsReadBackAfterRestart(string button, DataTable table, Action<DataTable> load, object[] row)
    {
        // The answer is registered before the click because the editor is modal; it adds the row
        // and presses the Сохранить button.
        Ui.Answer<TableEditor>(f => { table.Rows.Add(row); Ui.Press(f, "Сохранить"); });
        app.Click(button);
        // Clearing and reloading shows that the row came back from the file, not from memory.
        table.Rows.Clear();
        load(table);
        DataRow saved = table.Rows.Cast<DataRow>().Single(r => r[0].ToString() == (string)row[0]);
        Assert.Equal(row.Select(x => x.ToString()), saved.ItemArray.Select(x => x.ToString()));
        // closing without saving leaves the table as it was
        Ui.Answer<TableEditor>(f => { saved.Delete(); f.Close(); });
        app.Click(button);
        Assert.Contains(saved, table.Rows.Cast<DataRow>());
        // Deleting and saving takes the test row out of the file again.
        Ui.Answer<TableEditor>(f => { saved.Delete(); Ui.Press(f, "Сохранить"); });
        app.Click(button);
        load(table);
        Assert.DoesNotContain(table.Rows.Cast<DataRow>(), r => r[0].ToString() == (string)row[0]);
    }

    [Fact]
    public void CryptoSettingsRefuseBadMacLengthAndSaveGoodOne()
    {
        Ui.Answer<CryptoSettings>(f =>
        {
            // The MAC length box is found as the text box that holds the current Global.macLen.
            TextBox mac = Ui.find<TextBox>(f).First(t => t.Text == Global.macLen);
            mac.Text = "9";
            Ui.Press(f, "Сохранить");
            mac.Text = "6";
            Ui.Press(f, "Сохранить");
            f.Close();
        });
        app.Click("bOpenCrypt");
        // Only the "9" raised a warning; the "6" was saved without one.
        Assert.Equal(new[] { "Внимание!: Длина MAC - число от 1 до 8" }, Ui.Messages);
        // Setting 8 before the reload shows that the 6 comes from the saved file.
        Global.macLen = "8";
        LoadDict.loadClearKeys(Global.dictTableKBC);
        Assert.Equal("6", Global.macLen);
        SaveDict.saveClearKeys(Global.dictTableKBC, "8");
        Global.macLen = "8";
    }

    [Fact]
    public void ImportAddsEncodersAndRefusesKeysOfUnknownEncoder()
    {
        string dir = Path.Combine(app.RunDir, "import");
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "enc.xml"), "<MetaData><Encoders><Encoder><Name>Imported</Name><Adress>127.0.0.1</Adress><Port>1600</Port>" +
            "<Var>Variant</Var><Protocol>TCP</Protocol><LenZ>4</LenZ><LenT>0</LenT><Auto>1</Auto><LenP>12</LenP><KeyT>Ключ ZPK</KeyT>" +
            "<ClrK>00</ClrK><ThlK>U00</ThlK><PSI>00</PSI><MAC_LEN>8</MAC_LEN></Encoder></Encoders></MetaData>");
        // Importing this keys file must throw, and its message is checked below.
        File.WriteAllText(Path.Combine(dir, "Nobody.xml"), "<MetaData><Keys><Keyset><BIN>4</BIN><Name>k</Name><Half>False</Half><Half2>False</Half2></Keyset></Keys></MetaData>");
        // import returns a label for the kind of data it took in.
        Assert.Equal("шифраторы Thales", LoadDict.import(Path.Combine(dir, "enc.xml")));
        Global.dictTableEnc.Rows.Clear();
        // Reloading from the file shows that the imported encoder was saved, not only added in
        // memory.
        LoadDict.loadEnc(Global.dictTableEnc);
        Assert.Contains(Global.dictTableEnc.Rows.Cast<DataRow>(), r => (string)r["Name"] == "Imported" && (string)r["Port"] == "1600");
        Assert.Contains("нет шифратора", Assert.Throws<Exception>(() => LoadDict.import(Path.Combine(dir, "Nobody.xml"))).Message);
        // clear keys bring their MAC length
        File.WriteAllText(Path.Combine(dir, "clear.xml"), "<MetaData><MAC_LEN>6</MAC_LEN><Keys><Keyset><BIN>999999</BIN><Name>Imported</Name></Keyset></Keys></MetaData>");
        try
        {
            Assert.Equal("наборы открытых ключей", LoadDict.import(Path.Combine(dir, "clear.xml")));
            Global.macLen = "8";
            LoadDict.loadClearKeys(Global.dictTableKBC);
            Assert.Equal("6", Global.macLen);
        }
        finally
        {
            Global.dictTableKBC.Rows.Remove(Global.dictTableKBC.Rows.Cast<DataRow>().Single(r => (string)r["BIN"] == "999999"));
            SaveDict.saveClearKeys(Global.dictTableKBC, "8");
            Global.macLen = "8";
        }
        Global.dictTableEnc.Rows.Remove(Global.dictTableEnc.Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "Imported"));
        SaveDict.saveEnc(Global.dictTableEnc);
    }

    [Fact]
    public void ReportSavedByRunIsLoadedBackAndSearched()
    {
        TreeView tree = app.Get<MyTreeView>("treeView1"), read = app.Get<MyTreeView>("myTreeView1");
        string before = null, after = null;
        app.Do(() =>
        {
            // A fresh MainTree with one added node gives known text in both the main tree and the
            // read tree.
            app.Form.TREE = new MainTree("EMV Generic", "A0000000031010", "3B00", "VISA", "A000000003", "9000", "Contact", "EMV");
            app.Form.TREE.fillingTree("Проверочный узел", 2);
            tree.Nodes.Clear();
            read.Nodes.Clear();
            tree.Nodes.Add(app.Form.TREE.root);
            read.Nodes.Add(app.Form.TREE.read);
            before = Ui.Text(tree.Nodes) + Ui.Text(read.Nodes);
        });
        app.Call("saveReport");
        app.Do(() =>
        {
            tree.Nodes.Clear();
            read.Nodes.Clear();
            ComboBox reports = app.Get<ComboBox>("comboBox3");
            // Selecting the newest report, the last item, reloads both trees, and their text must
            // equal what was saved.
            reports.SelectedIndex = reports.Items.Count - 1;
            after = Ui.Text(tree.Nodes) + Ui.Text(read.Nodes);
            app.Get<TabControl>("tabControl3").SelectTab(0);
            // The search text is lower case while the node starts with a capital, so the search
            // has to ignore case to find it.
            app.Get<TextBox>("textBox1").Text = "проверочный";
        });
        Assert.Equal(before, after);
        Assert.True(app.Get<TextBox>("textBox1").Enabled);
        // A carriage return key press starts the search from the text box.
        app.Call("textBox1_KeyPress", null, new KeyPressEventArgs('\r'));
        Assert.Equal("Проверочный узел", tree.SelectedNode.Text);
        app.Do(() => app.Get<TextBox>("textBox1").Text = "нет такого текста");
        app.Click("button45");
        Assert.Equal(new[] { "Поиск: Текст \"нет такого текста\" не найден" }, Ui.Messages);
    }

    [Fact]
    public void NodeClickShowsFullValue()
    {
        // The node text ends in "(...)" and its Tag holds the rest; the click message shows A1B2
        // joined with C3D4 in place of the marker.
        TreeNode node = new TreeNode("[Warning] Public CA Key = A1B2(...)") { Tag = "C3D4" };
        app.Do(() => app.Get<MyTreeView>("treeView1").Nodes.Add(node));
        app.Call("treeView1_NodeMouseClick", null, new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 1, 0, 0));
        Assert.Equal(new[] { "Значение: [Warning] Public CA Key = A1B2C3D4" }, Ui.Messages);
    }

    [Fact]
    public void AboutLicenceAndUpdateSayWhatTheyKnow()
    {
        // The three messages are checked by position, so the clicks must stay in this order:
        // about, licence, update.
        app.Click("button11");
        app.Click("button32");
        app.Click("button46");
        Assert.Contains("Редакция: ALL", Ui.Messages[0]);
        Assert.StartsWith("Лицензия: Не найден ключ защиты HASP", Ui.Messages[1]);
        Assert.Equal("Обновление программы: Установлена версия 1.0.0", Ui.Messages[2]);
    }

    [Fact]
    public void InstallerCommitAppendsInstallDate()
    {
        string exe = Path.Combine(app.RunDir, "EMVCheck.exe");
        // The log is emptied first, so after Commit it holds only the written date.
        File.WriteAllText(Path.Combine(app.RunDir, "LogsLaunch.txt"), "");
        app.Do(() =>
        {
            // The installer type is created by name from the application's assembly, and
            // assemblyPath names an exe in the run folder where the log is read.
            Installer installer = (Installer)Activator.CreateInstance(typeof(EMVCheckMainForm).Assembly.GetType("EmbossArmService.ProjectInstaller"));
            installer.Context = new InstallContext(null, new[] { "assemblyPath=" + exe });
            installer.Commit(new Hashtable());
        });
        // Comparing short dates only lets the test pass at whatever time of day Commit wrote.
        Assert.Equal(DateTime.Now.ToString("d"), DateTime.Parse(File.ReadAllText(Path.Combine(app.RunDir, "LogsLaunch.txt"))).ToString("d"));
    }
}
