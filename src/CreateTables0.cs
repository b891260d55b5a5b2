/*
 * Builds the column schemas of the in-memory DataTables used elsewhere in the program. Each method
 * takes a table from the caller and appends a fixed, ordered set of columns to it. Two of the
 * methods also fill in reference rows: a tag list and a numbered error list. There is no shared
 * state. Callers must pass a table that has no columns with these names yet, because
 * DataColumnCollection.Add throws DuplicateNameException on a repeated name, and a null table
 * throws NullReferenceException when its Columns is read.
 */
using System;
using System.Data;

namespace EMVCheckKNew2018
{
    public static class CreateTables0
    {

        /// <summary>
        /// Adds seven string columns. Their ordinals follow the order of the Add calls, not the
        /// variable numbers, so "LMK ID" is ordinal 5 and "MAC Len" is ordinal 6. The first six
        /// names match createHsmEncoders, but the hsm table puts seven columns between "LMK ID" and
        /// "MAC Len". Positional code cannot be shared between the two tables.
        /// </summary>
        public static void createSFEncoders(DataTable dictTableSFEnc)
        {
            DataColumn Col0001 = new DataColumn("Name", typeof(string));
            dictTableSFEnc.Columns.Add(Col0001);
            DataColumn Col0002 = new DataColumn("Adress", typeof(string));
            dictTableSFEnc.Columns.Add(Col0002);
            DataColumn Col0003 = new DataColumn("Port", typeof(string));
            dictTableSFEnc.Columns.Add(Col0003);
            DataColumn Col0004 = new DataColumn("Var", typeof(string));
            dictTableSFEnc.Columns.Add(Col0004);
            DataColumn Col0005 = new DataColumn("Protocol", typeof(string));
            dictTableSFEnc.Columns.Add(Col0005);
            DataColumn Col0009 = new DataColumn("LMK ID", typeof(string));
            dictTableSFEnc.Columns.Add(Col0009);
            DataColumn Col0010 = new DataColumn("MAC Len", typeof(string));
            dictTableSFEnc.Columns.Add(Col0010);
        }


        /// <summary>
        /// Adds twelve columns with the same names, types and order as createHSMKeysDataTable. A
        /// row's ItemArray from one of these tables therefore fits the other by position. All
        /// columns are strings except Half and Half2. Rows added without them hold DBNull rather
        /// than false, so readers must check for DBNull before casting to bool.
        /// </summary>
        public static void createSFKeysDataTable(DataTable dictTableSF)
        {
            DataColumn Col0101 = new DataColumn("BIN", typeof(string));
            dictTableSF.Columns.Add(Col0101);
            DataColumn Col0102 = new DataColumn("Name", typeof(string));
            dictTableSF.Columns.Add(Col0102);
            DataColumn Col0103 = new DataColumn("KEY_AC", typeof(string));
            dictTableSF.Columns.Add(Col0103);
            DataColumn Col0104 = new DataColumn("KEY_MAC", typeof(string));
            dictTableSF.Columns.Add(Col0104);
            DataColumn Col0105 = new DataColumn("KEY_ENC", typeof(string));
            dictTableSF.Columns.Add(Col0105);
            DataColumn Col0106 = new DataColumn("KEY_IDN", typeof(string));
            dictTableSF.Columns.Add(Col0106);
            DataColumn Col0107 = new DataColumn("KEY_DCVV", typeof(string));
            dictTableSF.Columns.Add(Col0107);
            DataColumn Col0108 = new DataColumn("KEY_CVV", typeof(string));
            dictTableSF.Columns.Add(Col0108);
            DataColumn Col0109 = new DataColumn("KEY_PVV", typeof(string));
            dictTableSF.Columns.Add(Col0109);
            DataColumn Col0110 = new DataColumn("Option", typeof(string));
            dictTableSF.Columns.Add(Col0110);
            // Half and Half2 are the only non-string columns here, and they are typed Boolean.
            // Assigning a string such as "True" goes through DataTable's type conversion, and a
            // value that cannot convert throws an ArgumentException.
            DataColumn Col0111 = new DataColumn("Half", typeof(Boolean));
            dictTableSF.Columns.Add(Col0111);
            DataColumn Col0112 = new DataColumn("Half2", typeof(Boolean));
            dictTableSF.Columns.Add(Col0112);
        }

        /// <summary>
        /// Adds fifteen columns, all typed string, even those whose names suggest numbers, such as
        /// Port, "Len Z", "Len PIN" and "MAC Len". Code that reads them gets text and must parse it
        /// itself. For example, Port holding "1500" has to be converted with int.Parse before it
        /// can be used as a number. Names containing spaces must be quoted in brackets inside
        /// DataTable.Select or DataView filter expressions, for example "[Len PIN] = '4'".
        /// </summary>
        public static void createHsmEncoders(DataTable dictTableEnc)
        {
            DataColumn Col0001 = new DataColumn("Name", typeof(string));
            dictTableEnc.Columns.Add(Col0001);
            DataColumn Col0002 = new DataColumn("Adress", typeof(string));
            dictTableEnc.Columns.Add(Col0002);
            DataColumn Col0003 = new DataColumn("Port", typeof(string));
            dictTableEnc.Columns.Add(Col0003);
            DataColumn Col0004 = new DataColumn("Var", typeof(string));
            dictTableEnc.Columns.Add(Col0004);
            DataColumn Col0005 = new DataColumn("Protocol", typeof(string));
            dictTableEnc.Columns.Add(Col0005);
            DataColumn Col0006 = new DataColumn("LMK ID", typeof(string));
            dictTableEnc.Columns.Add(Col0006);
            DataColumn Col0007 = new DataColumn("Len Z", typeof(string));
            dictTableEnc.Columns.Add(Col0007);
            DataColumn Col0008 = new DataColumn("Len T", typeof(string));
            dictTableEnc.Columns.Add(Col0008);
            DataColumn Col0009 = new DataColumn("Auto", typeof(string));
            dictTableEnc.Columns.Add(Col0009);
            DataColumn Col0010 = new DataColumn("Len PIN", typeof(string));
            dictTableEnc.Columns.Add(Col0010);
            DataColumn Col0011 = new DataColumn("Type Key", typeof(string));
            dictTableEnc.Columns.Add(Col0011);
            DataColumn Col0012 = new DataColumn("Clear Key", typeof(string));
            dictTableEnc.Columns.Add(Col0012);
            DataColumn Col0013 = new DataColumn("Thales Key", typeof(string));
            dictTableEnc.Columns.Add(Col0013);
            DataColumn Col0014 = new DataColumn("PSI", typeof(string));
            dictTableEnc.Columns.Add(Col0014);
            DataColumn Col0015 = new DataColumn("MAC Len", typeof(string));
            dictTableEnc.Columns.Add(Col0015);
        }


        /// <summary>
        /// Adds the same twelve columns, in the same order, as createSFKeysDataTable. Half and
        /// Half2 sit at ordinals 10 and 11. A column change made in one method without the other
        /// breaks any code that moves rows between the two tables by position.
        /// </summary>
        public static void createHSMKeysDataTable(DataTable dictTableHSM)
        {
            DataColumn Col0101 = new DataColumn("BIN", typeof(string));
            dictTableHSM.Columns.Add(Col0101);
            DataColumn Col0102 = new DataColumn("Name", typeof(string));
            dictTableHSM.Columns.Add(Col0102);
            DataColumn Col0103 = new DataColumn("KEY_AC", typeof(string));
            dictTableHSM.Columns.Add(Col0103);
            DataColumn Col0104 = new DataColumn("KEY_MAC", typeof(string));
            dictTableHSM.Columns.Add(Col0104);
            DataColumn Col0105 = new DataColumn("KEY_ENC", typeof(string));
            dictTableHSM.Columns.Add(Col0105);
            DataColumn Col0106 = new DataColumn("KEY_IDN", typeof(string));
            dictTableHSM.Columns.Add(Col0106);
            DataColumn Col0107 = new DataColumn("KEY_DCVV", typeof(string));
            dictTableHSM.Columns.Add(Col0107);
            DataColumn Col0108 = new DataColumn("KEY_CVV", typeof(string));
            dictTableHSM.Columns.Add(Col0108);
            DataColumn Col0109 = new DataColumn("KEY_PVV", typeof(string));
            dictTableHSM.Columns.Add(Col0109);
            DataColumn Col0110 = new DataColumn("Option", typeof(string));
            dictTableHSM.Columns.Add(Col0110);
            DataColumn Col0111 = new DataColumn("Half", typeof(Boolean));
            dictTableHSM.Columns.Add(Col0111);
            DataColumn Col0112 = new DataColumn("Half2", typeof(Boolean));
            dictTableHSM.Columns.Add(Col0112);
        }




        /// <summary>
        /// Adds eighteen string columns: BIN and Name, then seven KEY_ columns, then seven _CV
        /// columns, then MK_KEY and Option. Unlike the two other key tables, it has no Half or
        /// Half2 columns. Option ends up at ordinal 17 here, while the other key tables put it at
        /// ordinal 9.
        /// </summary>
        public static void createClearKeysDataTable(DataTable dictTableKBC)
        {
            DataColumn Col0101 = new DataColumn("BIN", typeof(string));
            dictTableKBC.Columns.Add(Col0101);
            DataColumn Col0102 = new DataColumn("Name", typeof(string));
            dictTableKBC.Columns.Add(Col0102);
            DataColumn Col0103 = new DataColumn("KEY_AC", typeof(string));
            dictTableKBC.Columns.Add(Col0103);
            DataColumn Col0104 = new DataColumn("KEY_MAC", typeof(string));
            dictTableKBC.Columns.Add(Col0104);
            DataColumn Col0105 = new DataColumn("KEY_ENC", typeof(string));
            dictTableKBC.Columns.Add(Col0105);
            DataColumn Col0106 = new DataColumn("KEY_IDN", typeof(string));
            dictTableKBC.Columns.Add(Col0106);
            DataColumn Col0107 = new DataColumn("KEY_DCVV", typeof(string));
            dictTableKBC.Columns.Add(Col0107);
            DataColumn Col0108 = new DataColumn("KEY_CVV", typeof(string));
            dictTableKBC.Columns.Add(Col0108);
            DataColumn Col0109 = new DataColumn("KEY_PVV", typeof(string));
            dictTableKBC.Columns.Add(Col0109);

            // Each _CV column shares its stem with one of the KEY_ columns above: AC, MAC, ENC,
            // IDN, DCVV, CVV and PVV, in the same order. This means KEY_AC at ordinal 2 pairs with
            // AC_CV at ordinal 9, an offset of seven. Any code that steps through both groups by
            // offset depends on this order.
            DataColumn Col0301 = new DataColumn("AC_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0301);
            DataColumn Col0302 = new DataColumn("MAC_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0302);
            DataColumn Col0303 = new DataColumn("ENC_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0303);
            DataColumn Col0304 = new DataColumn("IDN_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0304);
            DataColumn Col0305 = new DataColumn("DCVV_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0305);
            DataColumn Col0306 = new DataColumn("CVV_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0306);
            DataColumn Col0307 = new DataColumn("PVV_CV", typeof(string));
            dictTableKBC.Columns.Add(Col0307);

            // MK_KEY follows the fourteen paired columns at ordinal 16. Inserting a column before
            // it, or before Option, shifts both ordinals.
            DataColumn Col0200 = new DataColumn("MK_KEY", typeof(string));
            dictTableKBC.Columns.Add(Col0200);
           
            DataColumn Col0201 = new DataColumn("Option", typeof(string));
            dictTableKBC.Columns.Add(Col0201);      
            
        }

        /// <summary>
        /// Adds five string columns. DATE is stored as text, so sorting or filtering on it compares
        /// characters, not calendar values. Any expiry logic has to parse the string first.
        /// </summary>
        public static void createPublicKeysDataTable(DataTable dictTableKPC)
        {
            DataColumn Col0601 = new DataColumn("RID", typeof(string));
            dictTableKPC.Columns.Add(Col0601);
            DataColumn Col0602 = new DataColumn("IND", typeof(string));
            dictTableKPC.Columns.Add(Col0602);
            DataColumn Col0603 = new DataColumn("MODULUS", typeof(string));
            dictTableKPC.Columns.Add(Col0603);
            DataColumn Col0604 = new DataColumn("EXP", typeof(string));
            dictTableKPC.Columns.Add(Col0604);
            DataColumn Col0605 = new DataColumn("DATE", typeof(string));
            dictTableKPC.Columns.Add(Col0605);

        }




        /// <summary>
        /// The variable numbers are out of sequence, but the Add order sets the ordinals: AID 0,
        /// NAME 1, Payment 2. Object arrays passed to Rows.Add must follow that order.
        /// </summary>
        public static void createALDataTable(DataTable dictTableAL)
        {
            DataColumn Col0201 = new DataColumn("AID", typeof(string));
            dictTableAL.Columns.Add(Col0201);
            DataColumn Col0101 = new DataColumn("NAME", typeof(string));
            dictTableAL.Columns.Add(Col0101);
            DataColumn Col0301 = new DataColumn("Payment", typeof(string));
            dictTableAL.Columns.Add(Col0301);
           
        }

        /// <summary>
        /// Adds seven string columns. The layout matches createTEMVKDataTable with an extra Value
        /// column at ordinal 3. That shifts Format, Length and Detail one position later here than
        /// in the other table.
        /// </summary>
        public static void createTTDataTable(DataTable dictTableTT)
        {
            DataColumn Col0101 = new DataColumn("Tag", typeof(string));
            dictTableTT.Columns.Add(Col0101);
            DataColumn Col0102 = new DataColumn("RID", typeof(string));
            dictTableTT.Columns.Add(Col0102);
            DataColumn Col0103 = new DataColumn("Name", typeof(string));
            dictTableTT.Columns.Add(Col0103);
            DataColumn Col0104 = new DataColumn("Value", typeof(string));
            dictTableTT.Columns.Add(Col0104);
            DataColumn Col0105 = new DataColumn("Format", typeof(string));
            dictTableTT.Columns.Add(Col0105);
            DataColumn Col0106 = new DataColumn("Length", typeof(string));
            dictTableTT.Columns.Add(Col0106);
            DataColumn Col0107 = new DataColumn("Detail", typeof(string));
            dictTableTT.Columns.Add(Col0107);
        }


        /// <summary>
        /// The same columns as createTTDataTable minus Value. Format is ordinal 3 here but 4 there,
        /// so code that addresses these tables by index must treat them differently. Code that
        /// addresses them by column name works with both.
        /// </summary>
        public static void createTEMVKDataTable(DataTable dictTableTEmv)
        {
            DataColumn Col0101 = new DataColumn("Tag", typeof(string));
            dictTableTEmv.Columns.Add(Col0101);
            DataColumn Col0102 = new DataColumn("RID", typeof(string));
            dictTableTEmv.Columns.Add(Col0102);
            DataColumn Col0103 = new DataColumn("Name", typeof(string));
            dictTableTEmv.Columns.Add(Col0103);
            DataColumn Col0104 = new DataColumn("Format", typeof(string));
            dictTableTEmv.Columns.Add(Col0104);
            DataColumn Col0105 = new DataColumn("Length", typeof(string));
            dictTableTEmv.Columns.Add(Col0105);
            DataColumn Col0106 = new DataColumn("Detail", typeof(string));
            dictTableTEmv.Columns.Add(Col0106);
        }
        /// <summary>
        /// Adds four string columns and then seeds eleven rows. The rows are added with no primary
        /// key, so nothing stops duplicate TAG values if more rows are appended later. A lookup
        /// with Select("TAG = '84'") returns every match, not just one.
        /// </summary>
        public static void createTagsSelectDataTable(DataTable dictTagsSelect)
        {
            DataColumn COL01 = new DataColumn("TAG", typeof(string));
            dictTagsSelect.Columns.Add(COL01);

            DataColumn COL04 = new DataColumn("NAME", typeof(string));
            dictTagsSelect.Columns.Add(COL04);

            DataColumn COL06 = new DataColumn("FORMAT", typeof(string));
            dictTagsSelect.Columns.Add(COL06);

            DataColumn COL07 = new DataColumn("LENGTH", typeof(string));
            dictTagsSelect.Columns.Add(COL07);


            // Each array is matched to columns by position: TAG, NAME, FORMAT, LENGTH. All four
            // columns are strings, so swapping two values would not raise an error; the data would
            // just land in the wrong column. An array longer than four items makes Rows.Add throw
            // ArgumentException.
            dictTagsSelect.Rows.Add(new object[] { "6F", "FCI Template", "var", "0-252" });
            dictTagsSelect.Rows.Add(new object[] { "84", "DF Name", "b", "5-16" });
            dictTagsSelect.Rows.Add(new object[] { "A5", "FCI Proprietary Template", "var", "-" });
            dictTagsSelect.Rows.Add(new object[] { "50", "Application Label", "ans", "1-16" });
            dictTagsSelect.Rows.Add(new object[] { "87", "Application Priority Indicator", "b", "1" });
            // LENGTH is free text that holds one of three forms: a single number ("1"), a range
            // ("5-16") or a lone "-" as here. A parser has to handle all three. For example,
            // splitting "-" on '-' gives two empty strings, not two numbers.
            dictTagsSelect.Rows.Add(new object[] { "9F38", "PDOL", "b", "-" });
            dictTagsSelect.Rows.Add(new object[] { "5F2D", "Language Preference", "an2", "2-8" });
            dictTagsSelect.Rows.Add(new object[] { "9F11", "Issuer Code Table Index", "n2", "1" });
            dictTagsSelect.Rows.Add(new object[] { "9F12", "Application Preferred Name", "ans", "1-16" });
            dictTagsSelect.Rows.Add(new object[] { "BF0C", "FCI Issuer Discretionary Data", "var", "0-222" });
            dictTagsSelect.Rows.Add(new object[] {"9F4D", "Log Entry", "b", "2"});
            
            
            
        }
        /// <summary>
        /// Adds an int NUM column and three string columns, then seeds ten rows numbered 0 to 9. On
        /// a table that was empty beforehand, each NUM equals its row index, so Rows[n] and
        /// Select("NUM = n") return the same row. That match stops holding if rows are inserted or
        /// removed first.
        /// </summary>
        public static void createErrorsDataTable(DataTable dictErrors)
        {
            // NUM is the only int column in the file, so filter expressions compare it
            // numerically. For example, "NUM > 5" selects rows 6 to 9, not a text comparison.
            DataColumn Col0001 = new DataColumn("NUM", typeof(int));
            dictErrors.Columns.Add(Col0001);

            DataColumn Col0002 = new DataColumn("ERROR", typeof(string));
            dictErrors.Columns.Add(Col0002);

            DataColumn Col0003 = new DataColumn("STATUS", typeof(string));
            dictErrors.Columns.Add(Col0003);

            DataColumn Col0004 = new DataColumn("STATUSNAME", typeof(string));
            dictErrors.Columns.Add(Col0004);




            dictErrors.Rows.Add(new object[] { 0, "Wrong Format", "0???????????", "SDA has failed????????????" });
            // Rows 1 to 9 all carry STATUS "0" and the same STATUSNAME; only the ERROR text
            // differs. A caller telling failures apart must use NUM or ERROR, and any comparison
            // on ERROR must match the stored text exactly, spelling included.
            dictErrors.Rows.Add(new object[] { 1, "Value '6A' is abcent", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 2, "Value '02' is abcent", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 3, "Hash result failed", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 4, "Pan did not match", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 5, "The date was expired", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 6, "Certificate is invalid", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 7, "The algorithm is not recognized", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 8, "Not 'BC'", "0", "SDA has failed" });
            dictErrors.Rows.Add(new object[] { 9, "Not found hash algorithm", "0", "SDA has failed" });

        }

    }
}
