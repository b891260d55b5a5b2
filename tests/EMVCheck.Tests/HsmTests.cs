/*
 * Runs card checks and CVV/PVV checks in the Thales mode (radioButton2) and the SafeNet mode
 * (radioButton3), and asserts on the HSM commands and replies shown in the tree. The Thales server
 * program is started once per test process under mono, on a free loopback port. Each test instance
 * points the "ThalesTest" encoder row at that port and applies it with setDictEncNew; Dispose
 * restores the old port, applies the encoder again and returns to radioButton1. The CVV and PVV
 * keys are encrypted under the server's LMK by its key tool once, then cached in statics.
 */
using System.Text.RegularExpressions;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using EMVCheckKNew2018;
using Xunit;

/// <summary>
/// The Thales (radioButton2, the stand-in server started here on a free port) and SafeNet (radioButton3) modes.
/// </summary>
[Collection("app")]
public class HsmTests : IDisposable
{
    /// <summary>
    /// The folder name taken from AppFixture.Bin's path picks the matching build folder of the
    /// ThalesHsm program.
    /// </summary>
    static readonly string thales = Path.Combine(AppFixture.Repo, "stubs", "ThalesHsm", "bin", Path.GetFileName(Path.GetDirectoryName(Path.GetFullPath(AppFixture.Bin))), "net48", "ThalesHsm.exe");
    /// <summary>
    /// Zero until the first instance starts the server. It is static, so later instances reuse the
    /// same server.
    /// </summary>
    static int port;
    static string cvk, pvk;
    readonly AppFixture app;
    readonly string oldPort;

    public HsmTests(AppFixture app)
    {
        this.app = app;
        if (port == 0)
        {
            port = freePort();
            Process p = mono(port + " " + Process.GetCurrentProcess().Id);
            // Blocks until the program writes its first line, so no test connects before then.
            p.StandardOutput.ReadLine();
            // The server is killed when the test process exits, because no instance owns it.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => p.Kill();
        }
        // Saved per instance, so Dispose can put back whatever port the row had.
        oldPort = (string)encoder()["Port"];
        useEncoder(port);
    }

    public void Dispose()
    {
        app.Do(() =>
        {
            encoder()["Port"] = oldPort;
            // The port is written first and setDictEncNew runs after it, the same order useEncoder
            // uses to make a new port take effect.
            Global.cryptographia.setDictEncNew("ThalesTest");
            app.Get<RadioButton>("radioButton1").Checked = true;
        });
    }

    [Fact]
    public void ThalesVerifiesArqcAndMakesArpc()
    {
        string tree = check(2, "Online", null);
        // The Online check must send two KQ cryptogram commands, and both must be answered KR with
        // error code 00.
        Assert.Equal(2, count(tree, @"Команда для подсчета криптограммы \(KQ\) \[-1\]"));
        Assert.Equal(2, count(tree, @"Ответ HSM +: KR \[-1\]\n +Код ошибки +: 00 \[0\]"));
        Assert.Contains("\n      Код ответа: 9000 [0]", Card.node(tree, "EXTERNALAUTHENTICATE [5]"));
        Assert.DoesNotContain("[Failed]", tree);
    }

    [Fact]
    public void ThalesVerifiesBothCryptogramsOfCardWithoutPan()
    {
        // M/Chip with EMV common session keys (KW takes PAN + PSN): without 5A the PAN is track 2 (57) up to its separator
        XElement card = XElement.Load(Path.Combine(app.RunDir, "Cards", "MasterCardContact.xml"));
        // The card is copied under a new name with cvn 14, leaving the original file unchanged for
        // other tests.
        card.SetAttributeValue("cvn", "14");
        card.Save(Path.Combine(app.RunDir, "Cards", "MasterCardContactCvn14.xml"));
        string tree = check(2, "Online", null, Card.without(app, "MasterCardContactCvn14", "5A"));
        // Each of the two cryptogram checks must send this PAN + PSN value to the HSM.
        Assert.Equal(2, count(tree, @"\n +PAN \+ PSN +: 1333008901001201 "));
        Assert.Equal(2, count(tree, @"Ответ HSM +: KX \[-1\]\n +Код ошибки +: 00 \[0\]"));
    }

    [Fact]
    public void ThalesMacsTheScript()
    {
        // The script MAC is computed by the HSM: a KU command must be answered by KV with error
        // code 00.
        string tree = check(2, "EMV6", sa => Card.script(sa, "9F58", "05"));
        Assert.Matches(@"Команда для подсчета MAC \(KU\) \[-1\]\n(.*\n)*? +Ответ HSM +: KV \[-1\]\n +Код ошибки +: 00 \[0\]", tree);
        Assert.Contains("\n      Код ответа: 9000 [0]", Card.node(tree, "EMV6 [5]"));
    }

    [Fact]
    public void ThalesVerifiesCvv()
    {
        Assert.Matches(@"^Verify a Card Verification Code \(CY\) \[0\]\n(.*\n)* +Код ошибки +: 00 \[0\]\n +CVV верен", cvv("button34", "4123456789012345", "8701", "101", "561"));
        // the check answers as its tree shows
        bool ok = false;
        app.Do(() =>
        {
            string resp;
            TreeNode node;
            // checkCVV with dictTableHSM must return true, matching the "CVV верен" line the tree
            // shows.
            ok = Global.cryptographia.checkCVV("CVV1", "4123456789012345", "8701", "101", "561", Global.dictTableHSM, out resp, out node);
        });
        Assert.True(ok);
    }

    [Fact]
    public void ThalesReplyInTwoPartsIsReadWhole()
    {
        // a relay before the stand-in passes its reply on in two parts, the second a moment later
        TcpListener relay = new TcpListener(IPAddress.Loopback, 0);
        relay.Start();
        Task.Run(() =>
        {
            using (TcpClient host = relay.AcceptTcpClient())
            using (TcpClient hsm = new TcpClient("127.0.0.1", port))
            {
                byte[] buf = new byte[4096];
                int n = host.GetStream().Read(buf, 0, buf.Length);
                hsm.GetStream().Write(buf, 0, n);
                n = 0;
                // Keeps reading until the HSM side closes the connection (Read returns 0), so the
                // whole reply is buffered before anything is forwarded.
                for (int k; (k = hsm.GetStream().Read(buf, n, buf.Length - n)) > 0; ) n += k;
                host.GetStream().Write(buf, 0, 6);
                Thread.Sleep(300);
                // The first 6 bytes, then a 300 ms pause, then the rest: the tool must wait for
                // the second part rather than parse the first.
                host.GetStream().Write(buf, 6, n - 6);
            }
        });
        // Passing the relay's port points the encoder at the relay instead of the server.
        string tree = cvv("button34", "4123456789012345", "8701", "101", "561", ((IPEndPoint)relay.LocalEndpoint).Port);
        relay.Stop();
        Assert.Matches(@"\n +Код ошибки +: 00 \[0\]\n +CVV верен", tree);
    }

    [Fact]
    public void ThalesArpcOfUnionPayCarriesTheArc()
    {
        // the issuer authentication data: the ARPC the HSM answers, then the ARC the user entered (3030)
        app.Do(() => app.Get<RadioButton>("radioButton2").Checked = true);
        string tree = Card.run(app, "UnionPayContactless", "Online", "ContactLess", "A000000333", 1);
        string arpc = Regex.Match(tree, @"Ответ HSM +: JT \[-1\]\n +Код ошибки +: 00 \[0\]\n +Полученные данные +: (\w+)").Groups[1].Value;
        // The issuer authentication data must be the ARPC from the JT reply followed by 3030.
        Assert.Equal(arpc + "3030", Card.F.TREE.iAUD);
    }

    [Fact]
    public void ThalesErrorCodeFailsTheCheck()
    {
        // The wrong CVV 562 makes the HSM answer error code 01, and both the command node and the
        // error line show [Failed] with status [1].
        Assert.Matches(@"^\[Failed\] Verify a Card Verification Code \(CY\) \[1\]\n(.*\n)* +\[Failed\] Код ошибки +: 01 \[1\]", cvv("button34", "4123456789012345", "8701", "101", "562"));
    }

    [Fact]
    public void ThalesVerifiesPvv()
    {
        // PVV 5398 = decimalised 3DES(PVK, "23456789012" + PVKI 1 + PIN 1234), as CvvTests' clear PVV; the HSM takes
        // the 11 digits from the PAN without its check digit
        string tree = cvv("button37", "41234567890120", "1", "1234", "5398");
        // "HEX: 45 43" is the ASCII of the command code EC, which must be answered by ED with
        // error code 00.
        Assert.Matches(@"^Расчет PVV \[0\]\n(.*\n)* +Команда +: EC +HEX: 45 43 \[-1\]\n(.*\n)* +Ответ HSM +: ED \[-1\]\n +Код ошибки +: 00 \[0\]", tree);
    }

    [Fact]
    public void ThalesChecksMagStripeCvc3()
    {
        // PM goes out for each track with the track data as the card holds it (56, then 9F6B), from which the HSM
        // derives the card's IVCVC3 and verifies its CVC3
        string tree = check(2, "MagS", null);
        Assert.Equal(2, count(tree, @"\n +Команда +: PM "));
        Assert.Equal(2, count(tree, @"\n +Ответ HSM +: PN \[-1\]\n +Код ошибки +: 00 \[0\]"));
        // The track 1 data (56) must be sent before the track 2 data (9F6B).
        Assert.Matches(@"\n +Track +: " + Card.F.TREE.findTag("56")[0].valTag + @"HEX(.*\n)*? +Track +: " + Card.F.TREE.findTag("9F6B")[0].valTag + "HEX", tree);
    }

    [Fact]
    public void SafeNetVerifiesArqcAndMakesArpc()
    {
        string tree = check(3, "Online", null);
        // Reuses the clear-key check: each cryptogram recomputed through SafeNet must match one
        // the card returned.
        CardCheckTests.cryptogramsVerified(tree);
        Assert.Contains("\n      Код ответа: 9000 [0]", Card.node(tree, "EXTERNALAUTHENTICATE [5]"));
    }

    [Fact]
    public void SafeNetMacsTheScript()
    {
        string tree = check(3, "EMV6", sa => Card.script(sa, "9F58", "05"));
        Assert.Contains("\n      Код ответа: 9000 [0]", Card.node(tree, "EMV6 [5]"));
    }

    [Fact]
    public void NoHsmListeningIsSaid()
    {
        // A free port has nothing listening on it, so the connection fails.
        useEncoder(freePort());
        string tree = cvv("button34", "4123456789012345", "8701", "101", "561");
        // Exactly one warning message is raised, and the tree marks the same text [Failed].
        Assert.StartsWith("Внимание!: Возможно, HSM не отвечает", Assert.Single(Ui.Messages));
        Assert.Contains("[Failed] Возможно, HSM не отвечает [1]", tree);
    }

    /// <summary>A card check in crypto mode n (2 Thales, 3 SafeNet): Visa contact, or MasterCard contactless for MagS</summary>
    string check(int n, string type, Action<selApp> rest, string card = "VisaContact")
    {
        // For MagS, card and rest are ignored: the MasterCard contactless card always runs with
        // the default sequence.
        app.Do(() => app.Get<RadioButton>("radioButton" + n).Checked = true);
        string tree = type == "MagS"
            ? Card.run(app, "MasterCardContactless", type, "ContactLess", "A000000004", 1)
            : Card.run(app, card, type, "Contact", null, 0, rest);
        // Every check through this helper must finish without any message box.
        Assert.Empty(Ui.Messages);
        return tree;
    }

    /// <summary>CVV1 / PVV from its button in Thales mode, with CvvTests' keys under the stand-in's LMK</summary>
    string cvv(string button, string pan, string date, string service, string value, int hsmPort = 0)
    {
        // The ??= pattern runs the key tool only on first use in the process and caches the result
        // in the statics.
        cvk = cvk ?? lmk("0123456789ABCDEFFEDCBA9876543210");
        pvk = pvk ?? lmk("1C2D3E4F5A6B7C8D8D7C6B5A4F3E2D1C");
        if (hsmPort != 0) useEncoder(hsmPort);
        app.Do(() =>
        {
            app.Get<RadioButton>("radioButton2").Checked = true;
            DataRow row = Global.dictTableHSM.NewRow();
            row["BIN"] = "41234567";
            row["Name"] = "CVV test";
            // The same LMK-encrypted CVK fills both KEY_CVV and KEY_ENC.
            row["KEY_CVV"] = row["KEY_ENC"] = cvk;
            row["KEY_PVV"] = pvk;
            row["Half"] = row["Half2"] = false;
            // A new row is inserted at the top on every call.
            Global.dictTableHSM.Rows.InsertAt(row, 0);
        });
        Ui.Reset();
        // The dialog answers are queued before the click, as in CvvTests.run, but no mode restore
        // or message check follows here; the callers and Dispose handle those.
        Ui.Answer<WindowEnterCVV>(w => { w.pan.Text = pan; w.date.Text = date; w.service.Text = service; w.cvv.Text = value; Ui.Ok(w); });
        Ui.Answer<ChooseApp>(Ui.Ok);
        app.Click(button);
        return Ui.Text(app.Get<MyTreeView>("treeView1").Nodes);
    }

    /// <summary>
    /// Single throws unless exactly one "ThalesTest" row exists.
    /// </summary>
    DataRow encoder() { return Global.dictTableEnc.Rows.Cast<DataRow>().Single(r => (string)r["Name"] == "ThalesTest"); }

    void useEncoder(int p)
    {
        app.Do(() =>
        {
            encoder()["Port"] = p.ToString();
            Global.cryptographia.setDictEncNew("ThalesTest");
        });
    }

    static int count(string text, string regex) { return System.Text.RegularExpressions.Regex.Matches(text, regex).Count; }

    static int freePort()
    {
        TcpListener l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The port is read after Start and the listener is stopped again, so the number is free
        // for the server or the encoder to use.
        int p = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return p;
    }

    static Process mono(string args)
    {
        // The path is quoted so a space in the repository path stays one argument.
        return Process.Start(new ProcessStartInfo("mono", "\"" + thales + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true });
    }

    /// <summary>A clear key under the stand-in's test LMK, from its key tool</summary>
    static string lmk(string key)
    {
        Process p = mono("--lmk-encrypt " + key);
        // The key tool's first output line, trimmed, is the key encrypted under the LMK.
        string k = p.StandardOutput.ReadLine().Trim();
        p.WaitForExit();
        return k;
    }
}
