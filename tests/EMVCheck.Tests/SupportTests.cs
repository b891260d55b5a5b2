/*
 * Calls the parsing, lookup and padding helpers directly, with the fixture's tag tables already
 * loaded. Each case first sets the globals that the helper reads or writes. The key-set case swaps
 * in its own rows and restores the saved copies afterwards.
 */
using System.Data;
using System.Linq;
using EMVCheckKNew2018;
using EMVCheckKNew2018.InfoClasses;
using EMVCheckKNew2018.Tree;
using Xunit;

/// <summary>
/// The rules the crypto rests on: the IAD (9F10) of each scheme gives CVN and CVR through Tagging,
/// key sets are found by BIN, data are padded and TLV lengths built as the cryptograms need.
/// </summary>
[Collection("app")]
public class SupportTests
{
    /// <summary>
    /// Taking the fixture makes xUnit start the shared application before these tests run; the
    /// instance is not kept.
    /// </summary>
    public SupportTests(AppFixture app) { }

    /// <summary>
    /// In each IAD the CVN is one byte and the CVR follows it: Visa "06 01 0A 03A0B800" gives CVN
    /// 0A at the third byte, while MasterCard "01 10 A04003220000…" gives CVN 10 at the second byte
    /// and a six-byte CVR.
    /// </summary>
    [Theory]
    [InlineData("A000000003", "VISA", "06010A03A0B800", "0A", "03A0B800")]
    [InlineData("A000000025", "AmericanExpress", "06010103A40000", "01", "03A40000")]
    [InlineData("A000000333", "UnionPay", "07010103A0000001", "01", "03A00000")]
    [InlineData("A000000004", "MasterCard", "0110A04003220000000000000000000000FF", "10", "A04003220000")]
    [InlineData("A000000658", "MIR", "0101A000000000001122", "01", "A00000000000")]
    public void IssuerApplicationDataGivesCvnAndCvr(string rid, string pay, string iad, string cvn, string cvr)
    {
        Global.rid = rid;
        // Clearing both first keeps a value left by an earlier case from passing the asserts.
        Global.CVN = Global.CVR = null;
        string name;
        // The TLV is tag, then the length in bytes as two hex digits, then the value: the 14 hex
        // digits of the Visa case give length 07.
        RecordTag tag = new RecordTag("9F10" + (iad.Length / 2).ToString("X2") + iad, rid, null, Global.dictTableTEmv, false, out name);
        Tagging.tag(tag, pay, null);
        Assert.Equal(cvn, Global.CVN.valTag);
        Assert.Equal(cvr, Global.CVR.valTag);
    }

    [Fact]
    public void KeySetIsFoundByBinElseFirst()
    {
        DataTable t = Global.dictTableKBC;
        // The rows are copied into new rows so that they can be added back after Clear.
        DataRow[] saved = t.Rows.Cast<DataRow>().Select(r => { DataRow c = t.NewRow(); c.ItemArray = r.ItemArray; return c; }).ToArray();
        t.Rows.Clear();
        foreach (string bin in new[] { "5", "4111", "41" })
        {
            DataRow r = t.NewRow();
            r["BIN"] = bin;
            r["Name"] = "BIN " + bin;
            r["KEY_AC"] = bin == "41" ? "11111111111111112222222222222222" : "";
            r["MK_KEY"] = "True";
            t.Rows.Add(r);
        }
        int index;
        // The PAN starts with 41 but not with 4111 or 5, so the third row (index 2) matches.
        ClearKeyNow k = Global.findKey("4199000011112222", out index);
        Assert.Equal(2, index);
        Assert.Equal("11111111111111112222222222222222", k.keyAC);
        Assert.True(k.mkKey);
        // No BIN matches 6011…, so the index falls back to 0.
        Global.findKey("6011000000000000", out index);
        Assert.Equal(0, index);
        Assert.Equal("BIN 4111", Global.findKey(1).name);
        t.Rows.Clear();
        foreach (DataRow r in saved) t.Rows.Add(r);
    }

    [Fact]
    public void EmptyConstructedTagKeepsTheTagsAfterIt()
    {
        // a record: empty A5, then 5F34
        Assert.Equal("01", new CreateTree("7006A5005F340101", "READRECORD", "A000000003").findTag("5F34").valTag);
        // a Visa GET DATA template: empty BF5C, then 50 (an), shown as text
        CreateTree data = new CreateTree("BF5B09BF5C00500456495341", "A000000003", TagsVisa.getTableVisa());
        // The length 09 on BF5B covers BF5C00 (3 bytes) plus 50, 04 and four value bytes (6
        // bytes), so both children are parsed.
        Assert.Equal(new[] { "BF5C", "50" }, data.root.Children.Select(c => c.Value.numTag));
        Assert.Equal("VISA", data.root.Children[1].Value.txtVal);
    }

    [Fact]
    public void PaddingAndTlvLength()
    {
        // With CVN 12 the data get 80 and then zeros up to a multiple of 8 bytes, and the
        // A000000004 case shows an exact 8-byte input gaining a whole block. With CVN 0A they get
        // zeros only, and an exact 8-byte input is unchanged.
        Global.CVN = new RecordTag { valTag = "12" };
        Assert.Equal("0102030480000000", Global.add80("01020304", "A000000003"));
        Assert.Equal("01020304050607088000000000000000", Global.add80("0102030405060708", "A000000004"));
        Global.CVN = new RecordTag { valTag = "0A" };
        Assert.Equal("0102030400000000", Global.add80("01020304", "A000000003"));
        Assert.Equal("0102030405060708", Global.add80("0102030405060708", "A000000003"));
        // createLen counts the bytes of the hex string: 254 digits are 127 bytes and need one
        // length byte, 7F. 256 digits are 128 bytes, which need the 81 prefix.
        Assert.Equal("7F", Global.createLen(new string('0', 254)));
        Assert.Equal("8180", Global.createLen(new string('0', 256)));
    }
}
