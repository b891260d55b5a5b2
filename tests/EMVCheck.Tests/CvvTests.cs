/*
 * Runs CVV1, CVV2 and PVV through their buttons using a key row added to the KBC table, then reads
 * the result from the tree view text. The run helper queues answers for the entry dialog and the
 * application chooser before clicking, then returns to radioButton1. The PVV test computes its
 * expected value with .NET's TripleDES and compares it with the tool's result.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Forms;
using EMVCheckKNew2018;
using Xunit;

/// <summary>
/// CVV1, CVV2 and PVV from their buttons with clear keys: the dialog is filled as a user fills it.
/// </summary>
[Collection("app")]
public class CvvTests
{
    const string CVK = "0123456789ABCDEFFEDCBA9876543210";
    const string PVK = "1C2D3E4F5A6B7C8D8D7C6B5A4F3E2D1C";
    readonly AppFixture app;

    public CvvTests(AppFixture app)
    {
        this.app = app;
        // The Global tables outlive each test instance, so the row is added only when no "CVV
        // test" row exists. InsertAt 0 puts it ahead of the rows already there.
        if (!Global.dictTableKBC.Rows.Cast<DataRow>().Any(r => (string)r["Name"] == "CVV test"))
        {
            DataRow row = Global.dictTableKBC.NewRow();
            row["BIN"] = "41234567";
            row["Name"] = "CVV test";
            row["KEY_CVV"] = CVK;
            row["KEY_PVV"] = PVK;
            Global.dictTableKBC.Rows.InsertAt(row, 0);
        }
    }

    string run(string button, string pan, string date, string service, string cvv, int mode = 1)
    {
        // Clears earlier messages, so the empty-messages assertion only sees this click.
        Ui.Reset();
        app.Do(() => app.Get<RadioButton>("radioButton" + mode).Checked = true);
        // The answers are queued before the click, which opens the dialogs; they fill the fields
        // in the order pan, date, service, value.
        Ui.Answer<WindowEnterCVV>(w => { w.pan.Text = pan; w.date.Text = date; w.service.Text = service; w.cvv.Text = cvv; Ui.Ok(w); });
        Ui.Answer<ChooseApp>(Ui.Ok);
        app.Click(button);
        // Mode 1 is restored before asserting, so a failing assertion does not leave another mode
        // selected for later tests.
        app.Do(() => app.Get<RadioButton>("radioButton1").Checked = true);
        Assert.Empty(Ui.Messages);
        return Ui.Text(app.Get<MyTreeView>("treeView1").Nodes);
    }

    [Fact]
    public void Cvv1KnownValueVerifies()
    {
        // published CVV test vector: PAN 4123456789012345, expiry 8701, service code 101 -> 561
        string tree = run("button34", "4123456789012345", "8701", "101", "561");
        Assert.StartsWith("Расчет CVV1", tree);
        Assert.Matches(@"\n +Рассчитанный CVV +: 561 \[0\]", tree);
    }

    [Fact]
    public void Cvv2WrongOrEmptyValueFails()
    {
        Assert.Matches(@"\[Failed\] Рассчитанный CVV +: 561 \[1\]", run("button35", "4123456789012345", "8701", "101", "562"));
        // An empty entered CVV fails the same way a wrong one does, and the computed 561 is still
        // shown.
        Assert.Matches(@"\[Failed\] Рассчитанный CVV +: 561 \[1\]", run("button35", "4123456789012345", "8701", "101", ""));
    }

    [Fact]
    public void SafeNetModeComputesNoCvvAndFailsNothing()
    {
        // In mode 3 this button yields an empty tree, so nothing can be marked failed.
        Assert.Equal("", run("button34", "4123456789012345", "8701", "101", "561", 3));
    }

    [Fact]
    public void PvvVerifiesRightAndRejectsWrong()
    {
        // PVV = first 4 decimalised digits of 3DES(PVK, 11 rightmost PAN digits before the check digit + PVKI + PIN)
        byte[] block = tdes(PVK, "4567890123411234");
        string hex = BitConverter.ToString(block).Replace("-", "");
        // Decimalisation takes the digits in order first, then the letters A to F mapped to 0 to
        // 5.
        string digits = new string(hex.Where(char.IsDigit).ToArray()) + new string(hex.Where(char.IsLetter).Select(c => (char)(c - 'A' + '0')).ToArray());
        string pvv = digits.Substring(0, 4);
        Assert.Matches(@"\n +Рассчитанный PVV +: " + pvv + @" \[0\]", run("button37", "4123456789012345", "1", "1234", pvv));
        // The same PVV with PIN 1235 must fail.
        Assert.Contains("[Failed] Рассчитанный PVV", run("button37", "4123456789012345", "1", "1235", pvv));
    }

    static byte[] tdes(string key, string data)
    {
        var des = TripleDES.Create();
        des.Mode = CipherMode.ECB;
        des.Padding = PaddingMode.None;
        des.Key = hexBytes(key);
        // A single 8-byte block in ECB mode with no padding. The 16-byte key makes it two-key
        // 3DES.
        return des.CreateEncryptor().TransformFinalBlock(hexBytes(data), 0, 8);
    }

    /// <summary>
    /// Each pair of hex characters becomes one byte, so 32 characters give a 16-byte key.
    /// </summary>
    static byte[] hexBytes(string hex) { return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray(); }
}
