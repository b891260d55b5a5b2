/*
 * Checks what the shared application fixture has set up by the time tests run: the main window,
 * both reader lists, the reference tables and tag lookups by RID. It also round-trips the
 * clear-key table through SaveDict and LoadDict, and loads HSM keys for an encoder that does not
 * exist. Tests in the "app" collection share one AppFixture, so a change made here stays for the
 * tests that follow.
 */
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EMVCheckKNew2018;
using Xunit;

[Collection("app")]
public class StartTests
{
    readonly AppFixture app;
    public StartTests(AppFixture app) { this.app = app; }

    [Fact]
    public void StartOpensWindowWithReadersAndTables()
    {
        Assert.True(app.Form.Visible);
        Assert.Contains(app.Get<ComboBox>("comboBox1").Items.Cast<string>(), r => r.Contains("Visa"));
        Assert.Equal(app.Get<ComboBox>("comboBox1").Items.Count, app.Get<ComboBox>("comboBox2").Items.Count);
        Assert.Contains(Global.dictTableAL.Rows.Cast<DataRow>(), r => (string)r["AID"] == "A0000000031010" && (string)r["Payment"] == "VISA");
        Assert.Equal("Terminal Verification Results", Global.findTerm("95", "A000000003").namTag);
        string f, v, d;
        // The out values are required by the signature; only the returned name is checked.
        Assert.Equal("Application Interchange Profile", Global.findNameTag(Global.dictTableTEmv, "82", "A000000003", out d, out f, out v));
        Assert.NotNull(Global.cryptographia);
    }

    [Fact]
    public void SavedTableIsReadBackEqual()
    {
        DataTable keys = Global.dictTableKBC;
        DataRow row = keys.NewRow();
        row["BIN"] = "999999";
        row["Name"] = "Тест";
        row["KEY_AC"] = "0123456789ABCDEFFEDCBA9876543210";
        row["MK_KEY"] = "True";
        row["Option"] = "A";
        keys.Rows.Add(row);
        // Each row is flattened to its "|"-joined values, so the comparison covers row order and
        // every column, not just the count.
        string[] before = keys.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray();
        SaveDict.saveClearKeys(keys, "6");
        keys.Rows.Clear();
        LoadDict.loadClearKeys(keys);
        Assert.Equal(before, keys.Rows.Cast<DataRow>().Select(r => string.Join("|", r.ItemArray)).ToArray());
        // Loading clear keys also sets Global.macLen from the length that was passed on save.
        Assert.Equal("6", Global.macLen);
        // Removing the test row and saving with "8" puts the file and MAC length back for later
        // tests.
        keys.Rows.Remove(keys.Rows.Cast<DataRow>().Single(r => (string)r["BIN"] == "999999"));
        SaveDict.saveClearKeys(keys, "8");
        LoadDict.loadClearKeys(keys);
    }

    [Fact]
    public void MissingKeyFileLeavesTableEmpty()
    {
        DataTable t = new DataTable();
        CreateTables0.createHSMKeysDataTable(t);
        // The placeholder row shows that the load empties the table rather than merely adding
        // nothing.
        t.Rows.Add(t.NewRow());
        LoadDict.loadHSMKeys(t, "нет такого шифратора");
        Assert.Empty(t.Rows);
    }
}
