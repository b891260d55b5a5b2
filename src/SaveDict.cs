/*
 * Writes the program's editable tables back to XML files in subfolders of the current working
 * directory, one static method per file kind. Each method walks its DataTable row by row, reads
 * cells by fixed column index, turns each cell into a string element under a per-row element, and
 * nests those rows under a root or container element. Some cells are written only when their text
 * is non-empty, while others are always written, even as empty elements. Every method then deletes
 * the target file and saves the new document in its place. The methods share no state, so they can
 * be called in any order, and each call replaces the whole file.
 */
using System;
using System.Text;
using System.Data;
using System.Xml.Linq;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Runtime.CompilerServices;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Holds no fields. All file paths are built from Directory.GetCurrentDirectory() at call time,
    /// so the working directory current when a method runs decides where the file lands. Exceptions
    /// from bad tables or file access are not caught here and reach the caller.
    /// </summary>
    public static class SaveDict
    {
        /// <summary>
        /// Rebuilds SafeNetEncoders.xml as MetaData/Encoders/Encoder. Column indexes 0 to 6 are
        /// read, so the table needs at least seven columns or the indexer throws. The file name and
        /// folder are fixed, so each call overwrites the same file.
        /// </summary>
        public static void saveSFEnc(DataTable table)
        {
            XDocument doc = new XDocument();
            XElement MetaData = new XElement("MetaData");
            XElement Encoders = new XElement("Encoders");

            // The bound runs from 0 to Count - 1, so an empty table still produces a file whose
            // Encoders element has no children.
            for (int i = 0; i <= table.Rows.Count - 1; i += 1)
            {
                XElement Encoder = new XElement("Encoder");

                XElement Name = new XElement("Name");

                // Cells are read by position, not by column name, so reordering the grid's columns
                // changes which value lands in which element. A DBNull cell turns into an empty
                // string through ToString, so such a cell becomes an empty element here rather
                // than causing an error.
                Name.Value = table.Rows[i][0].ToString();

                Encoder.Add(Name);

                XElement Adress = new XElement("Adress");

                Adress.Value = table.Rows[i][1].ToString();

                Encoder.Add(Adress);

                XElement Port = new XElement("Port");

                Port.Value = table.Rows[i][2].ToString();

                Encoder.Add(Port);

                XElement Var = new XElement("Var");

                Var.Value = table.Rows[i][3].ToString();

                Encoder.Add(Var);

                XElement Protocol = new XElement("Protocol");

                Protocol.Value = table.Rows[i][4].ToString();

                Encoder.Add(Protocol);

                // Lmk is the only optional field of an encoder. A blank or DBNull cell in column 5
                // leaves the element out entirely instead of writing it empty, so a reader has to
                // handle its absence.
                if (table.Rows[i][5].ToString() != "")
                {
                    XElement Lmk = new XElement("Lmk");

                    Lmk.Value = table.Rows[i][5].ToString();

                    Encoder.Add(Lmk);
                }

                // MAC_LEN is always written from column 6, even when that cell is blank.
                XElement MAC_LEN = new XElement("MAC_LEN");

                MAC_LEN.Value = table.Rows[i][6].ToString();

                Encoder.Add(MAC_LEN);
                
                Encoders.Add(Encoder);
            }

            MetaData.Add(Encoders);



            doc.Add(MetaData);

            // The path is the working directory plus a Windows-style relative part, for example
            // C:\App + \Xml\KeysDict\SafeNetEncoders.xml. File.Delete does not throw for a missing
            // file, but it does throw if the Xml\KeysDict folder does not exist. Because the
            // delete runs first, a failure in the save that follows leaves no file at this path.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\SafeNetEncoders.xml");

            // Save writes the whole document in one go. Nothing written by an earlier call
            // survives, because the file was just deleted.
            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\SafeNetEncoders.xml");
        }



        /// <summary>
        /// Writes one key file per call, named by the caller, as MetaData/Keys/Keyset. It reads
        /// columns 0 to 11. BIN and Name are always written; the seven key columns and Option are
        /// optional; Half and Half2 close each Keyset.
        /// </summary>
        public static void saveSFKeys(DataTable tableSF, string name)
        {
            XDocument doc = new XDocument();
            XElement MetaData = new XElement("MetaData");
            XElement Keys = new XElement("Keys");

            for (int i = 0; i <= tableSF.Rows.Count - 1; i += 1)
            {
                XElement Keyset = new XElement("Keyset");
                XElement BIN = new XElement("BIN");

                // Columns 0 and 1 are written unconditionally, so a row with a blank BIN still
                // yields a Keyset with an empty BIN element.
                BIN.Value = tableSF.Rows[i][0].ToString();

                Keyset.Add(BIN);

                XElement NAME = new XElement("Name");

                NAME.Value = tableSF.Rows[i][1].ToString();

                Keyset.Add(NAME);

                // Each of columns 2 to 9 gets the same test. Its element appears only when the
                // cell text is non-empty, and in column order. A row with only column 4 filled
                // therefore gets BIN, Name, KEY_ENC, Half, Half2.
                if (tableSF.Rows[i][2].ToString() != "")
                {
                    XElement KEY_AC = new XElement("KEY_AC");

                    KEY_AC.Value = tableSF.Rows[i][2].ToString();

                    Keyset.Add(KEY_AC);
                }

                if (tableSF.Rows[i][3].ToString() != "")
                {
                    XElement KEY_MAC = new XElement("KEY_MAC");

                    KEY_MAC.Value = tableSF.Rows[i][3].ToString();

                    Keyset.Add(KEY_MAC);
                }

                if (tableSF.Rows[i][4].ToString() != "")
                {
                    XElement KEY_ENC = new XElement("KEY_ENC");

                    KEY_ENC.Value = tableSF.Rows[i][4].ToString();

                    Keyset.Add(KEY_ENC);
                }

                if (tableSF.Rows[i][5].ToString() != "")
                {
                    XElement KEY_IDN = new XElement("KEY_IDN");

                    KEY_IDN.Value = tableSF.Rows[i][5].ToString();

                    Keyset.Add(KEY_IDN);
                }

                if (tableSF.Rows[i][6].ToString() != "")
                {
                    XElement KEY_DCVV = new XElement("KEY_DCVV");

                    KEY_DCVV.Value = tableSF.Rows[i][6].ToString();

                    Keyset.Add(KEY_DCVV);
                }

                if (tableSF.Rows[i][7].ToString() != "")
                {
                    XElement KEY_CVV = new XElement("KEY_CVV");

                    KEY_CVV.Value = tableSF.Rows[i][7].ToString();

                    Keyset.Add(KEY_CVV);
                }

                if (tableSF.Rows[i][8].ToString() != "")
                {
                    XElement KEY_PVV = new XElement("KEY_PVV");

                    KEY_PVV.Value = tableSF.Rows[i][8].ToString();

                    Keyset.Add(KEY_PVV);
                }

                // Option comes from column 9 and is optional like the key columns before it, even
                // though its element name is not a KEY_ form.
                if (tableSF.Rows[i][9].ToString() != "")
                {
                    XElement OPTION = new XElement("Option");

                    OPTION.Value = tableSF.Rows[i][9].ToString();

                    Keyset.Add(OPTION);
                }

                // Half (column 10) and Half2 (column 11) are written on every row, blank or not,
                // which sets them apart from the optional columns above.
                XElement Half = new XElement("Half");

                Half.Value = tableSF.Rows[i][10].ToString();

                Keyset.Add(Half);

                XElement Half2 = new XElement("Half2");

                Half2.Value = tableSF.Rows[i][11].ToString();

                Keyset.Add(Half2);

                Keys.Add(Keyset);
            }

            MetaData.Add(Keys);

            doc.Add(MetaData);

            // name is inserted verbatim between the folder and ".xml". For example, name "Bank1"
            // gives \Xml\KeysSnet\Bank1.xml. An empty name gives a file called ".xml", and
            // separators inside name move the file into another folder.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysSnet\" + name + ".xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysSnet\" + name + ".xml");
        }

        /// <summary>
        /// Same Encoder layout as saveSFEnc for columns 0 to 5, followed by eight more fields.
        /// Fifteen columns (0 to 14) are required. MAC_LEN sits in column 14 here, not column 6, so
        /// the two encoder grids cannot share a column order. The target is HSMEncoders.xml.
        /// </summary>
        public static void saveEnc(DataTable table)
        {
            XDocument doc = new XDocument();
            XElement MetaData = new XElement("MetaData");
            XElement Encoders = new XElement("Encoders");

            for (int i = 0; i <= table.Rows.Count - 1; i += 1)
            {
                XElement Encoder = new XElement("Encoder");

                XElement Name = new XElement("Name");

                Name.Value = table.Rows[i][0].ToString();

                Encoder.Add(Name);

                XElement Adress = new XElement("Adress");

                Adress.Value = table.Rows[i][1].ToString();

                Encoder.Add(Adress);

                XElement Port = new XElement("Port");

                Port.Value = table.Rows[i][2].ToString();

                Encoder.Add(Port);

                XElement Var = new XElement("Var");

                Var.Value = table.Rows[i][3].ToString();

                Encoder.Add(Var);

                XElement Protocol = new XElement("Protocol");

                Protocol.Value = table.Rows[i][4].ToString();

                Encoder.Add(Protocol);

                // As in saveSFEnc, Lmk is the one optional encoder field. It is omitted when
                // column 5 is blank.
                if (table.Rows[i][5].ToString() != "")
                {
                    XElement Lmk = new XElement("Lmk");

                    Lmk.Value = table.Rows[i][5].ToString();

                    Encoder.Add(Lmk);
                }

                // LenZ through MAC_LEN (columns 6 to 14) are always written in this fixed order,
                // so every Encoder here carries at least fourteen children.
                XElement LenZ = new XElement("LenZ");

                LenZ.Value = table.Rows[i][6].ToString();

                Encoder.Add(LenZ);

                XElement LenT = new XElement("LenT");

                LenT.Value = table.Rows[i][7].ToString();

                Encoder.Add(LenT);

                XElement Auto = new XElement("Auto");

                Auto.Value = table.Rows[i][8].ToString();

                Encoder.Add(Auto);

                XElement LenP = new XElement("LenP");

                LenP.Value = table.Rows[i][9].ToString();

                Encoder.Add(LenP);

                XElement KeyT = new XElement("KeyT");

                KeyT.Value = table.Rows[i][10].ToString();

                Encoder.Add(KeyT);

                XElement ClrK = new XElement("ClrK");

                ClrK.Value = table.Rows[i][11].ToString();

                Encoder.Add(ClrK);

                XElement ThlK = new XElement("ThlK");

                ThlK.Value = table.Rows[i][12].ToString();

                Encoder.Add(ThlK);

                XElement PSI = new XElement("PSI");

                PSI.Value = table.Rows[i][13].ToString();

                Encoder.Add(PSI);

                XElement MAC_LEN = new XElement("MAC_LEN");

                MAC_LEN.Value = table.Rows[i][14].ToString();

                Encoder.Add(MAC_LEN);
                
                Encoders.Add(Encoder);
            }

            MetaData.Add(Encoders);



            doc.Add(MetaData);

            // Same delete-then-save sequence and folder requirement as saveSFEnc, but this targets
            // HSMEncoders.xml.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\HSMEncoders.xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\HSMEncoders.xml");
        }

        /// <summary>
        /// Element for element, it matches saveSFKeys: the same twelve columns, the same optional
        /// rules and the same Keyset shape. Only the folder differs (\Xml\KeysEnc\ instead of
        /// \Xml\KeysSnet\), so the same name can exist in both folders without clashing.
        /// </summary>
        public static void saveHSMKeys(DataTable tableHSM, string name)
        {
            XDocument doc = new XDocument();
            XElement MetaData = new XElement("MetaData");
            XElement Keys = new XElement("Keys");

            for (int i = 0; i <= tableHSM.Rows.Count - 1; i += 1)
            {
                XElement Keyset = new XElement("Keyset");
                XElement BIN = new XElement("BIN");

                BIN.Value = tableHSM.Rows[i][0].ToString();

                Keyset.Add(BIN);

                XElement NAME = new XElement("Name");

                NAME.Value = tableHSM.Rows[i][1].ToString();

                Keyset.Add(NAME);

                if (tableHSM.Rows[i][2].ToString() != "")
                {
                    XElement KEY_AC = new XElement("KEY_AC");

                    KEY_AC.Value = tableHSM.Rows[i][2].ToString();

                    Keyset.Add(KEY_AC);
                }

                if (tableHSM.Rows[i][3].ToString() != "")
                {
                    XElement KEY_MAC = new XElement("KEY_MAC");

                    KEY_MAC.Value = tableHSM.Rows[i][3].ToString();

                    Keyset.Add(KEY_MAC);
                }

                if (tableHSM.Rows[i][4].ToString() != "")
                {
                    XElement KEY_ENC = new XElement("KEY_ENC");

                    KEY_ENC.Value = tableHSM.Rows[i][4].ToString();

                    Keyset.Add(KEY_ENC);
                }

                if (tableHSM.Rows[i][5].ToString() != "")
                {
                    XElement KEY_IDN = new XElement("KEY_IDN");

                    KEY_IDN.Value = tableHSM.Rows[i][5].ToString();

                    Keyset.Add(KEY_IDN);
                }

                if (tableHSM.Rows[i][6].ToString() != "")
                {
                    XElement KEY_DCVV = new XElement("KEY_DCVV");

                    KEY_DCVV.Value = tableHSM.Rows[i][6].ToString();

                    Keyset.Add(KEY_DCVV);
                }

                if (tableHSM.Rows[i][7].ToString() != "")
                {
                    XElement KEY_CVV = new XElement("KEY_CVV");

                    KEY_CVV.Value = tableHSM.Rows[i][7].ToString();

                    Keyset.Add(KEY_CVV);
                }

                if (tableHSM.Rows[i][8].ToString() != "")
                {
                    XElement KEY_PVV = new XElement("KEY_PVV");

                    KEY_PVV.Value = tableHSM.Rows[i][8].ToString();

                    Keyset.Add(KEY_PVV);
                }

                if (tableHSM.Rows[i][9].ToString() != "")
                {
                    XElement OPTION = new XElement("Option");

                    OPTION.Value = tableHSM.Rows[i][9].ToString();

                    Keyset.Add(OPTION);
                }

                XElement Half = new XElement("Half");

                Half.Value = tableHSM.Rows[i][10].ToString();

                Keyset.Add(Half);

                XElement Half2 = new XElement("Half2");

                Half2.Value = tableHSM.Rows[i][11].ToString();

                Keyset.Add(Half2);

                Keys.Add(Keyset);
            }

            MetaData.Add(Keys);

            doc.Add(MetaData);

            // name is used verbatim, as in saveSFKeys. The KeysEnc folder must already exist, or
            // File.Delete throws before anything is written.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysEnc\" + name + ".xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysEnc\" + name + ".xml");
        }

        /// <summary>
        /// Writes ClearValues.xml with a single MAC_LEN value from the caller, followed by a Keys
        /// list. Each Keyset reads columns 0 to 17. Apart from BIN and Name, every element is
        /// optional, and the XML order interleaves columns rather than following them.
        /// </summary>
        public static void saveClearKeys(DataTable tableKBC, string macLen)
        {
            XDocument doc = new XDocument();
            XElement MetaData = new XElement("MetaData");

            XElement MAC_LEN = new XElement("MAC_LEN");

            // The XElement.Value setter rejects null with ArgumentNullException, so a caller must
            // pass at least an empty string for macLen.
            MAC_LEN.Value = macLen;

            XElement Keys = new XElement("Keys");

            for (int i = 0; i <= tableKBC.Rows.Count - 1; i += 1)
            {
                XElement Keyset = new XElement("Keyset");

                XElement BIN = new XElement("BIN");

                BIN.Value = tableKBC.Rows[i][0].ToString();

                Keyset.Add(BIN);

                XElement NAME = new XElement("Name");

                NAME.Value = tableKBC.Rows[i][1].ToString();

                Keyset.Add(NAME);

                // Each key column 2 to 8 is paired with column key+7 (AC with 9, MAC with 10, up
                // to PVV with 15). The pair is written next to each other, key first. For example,
                // a row with columns 2, 9 and 4 filled yields KEY_AC, AC_CV, KEY_ENC. Each member
                // of a pair is tested on its own, so a _CV element can appear without its KEY_
                // element.
                if (tableKBC.Rows[i][2].ToString() != "")
                {
                    XElement KEY_AC = new XElement("KEY_AC");

                    KEY_AC.Value = tableKBC.Rows[i][2].ToString();

                    Keyset.Add(KEY_AC);
                }

                if (tableKBC.Rows[i][9].ToString() != "")
                {
                    XElement AC_CV = new XElement("AC_CV");

                    AC_CV.Value = tableKBC.Rows[i][9].ToString();

                    Keyset.Add(AC_CV);
                }

                if (tableKBC.Rows[i][3].ToString() != "")
                {
                    XElement KEY_MAC = new XElement("KEY_MAC");

                    KEY_MAC.Value = tableKBC.Rows[i][3].ToString();

                    Keyset.Add(KEY_MAC);
                }

                if (tableKBC.Rows[i][10].ToString() != "")
                {
                    XElement MAC_CV = new XElement("MAC_CV");

                    MAC_CV.Value = tableKBC.Rows[i][10].ToString();

                    Keyset.Add(MAC_CV);
                }

                if (tableKBC.Rows[i][4].ToString() != "")
                {
                    XElement KEY_ENC = new XElement("KEY_ENC");

                    KEY_ENC.Value = tableKBC.Rows[i][4].ToString();

                    Keyset.Add(KEY_ENC);
                }

                if (tableKBC.Rows[i][11].ToString() != "")
                {
                    XElement ENC_CV = new XElement("ENC_CV");

                    ENC_CV.Value = tableKBC.Rows[i][11].ToString();

                    Keyset.Add(ENC_CV);
                }

                if (tableKBC.Rows[i][5].ToString() != "")
                {
                    XElement KEY_IDN = new XElement("KEY_IDN");

                    KEY_IDN.Value = tableKBC.Rows[i][5].ToString();

                    Keyset.Add(KEY_IDN);
                }

                if (tableKBC.Rows[i][12].ToString() != "")
                {
                    XElement IDN_CV = new XElement("IDN_CV");

                    IDN_CV.Value = tableKBC.Rows[i][12].ToString();

                    Keyset.Add(IDN_CV);
                }

                if (tableKBC.Rows[i][6].ToString() != "")
                {
                    XElement KEY_DCVV = new XElement("KEY_DCVV");

                    KEY_DCVV.Value = tableKBC.Rows[i][6].ToString();

                    Keyset.Add(KEY_DCVV);
                }

                if (tableKBC.Rows[i][13].ToString() != "")
                {
                    XElement DCVV_CV = new XElement("DCVV_CV");

                    DCVV_CV.Value = tableKBC.Rows[i][13].ToString();

                    Keyset.Add(DCVV_CV);
                }

                if (tableKBC.Rows[i][7].ToString() != "")
                {
                    XElement KEY_CVV = new XElement("KEY_CVV");

                    KEY_CVV.Value = tableKBC.Rows[i][7].ToString();

                    Keyset.Add(KEY_CVV);
                }

                if (tableKBC.Rows[i][14].ToString() != "")
                {
                    XElement CVV_CV = new XElement("CVV_CV");

                    CVV_CV.Value = tableKBC.Rows[i][14].ToString();

                    Keyset.Add(CVV_CV);
                }

                if (tableKBC.Rows[i][8].ToString() != "")
                {
                    XElement KEY_PVV = new XElement("KEY_PVV");

                    KEY_PVV.Value = tableKBC.Rows[i][8].ToString();

                    Keyset.Add(KEY_PVV);
                }

                if (tableKBC.Rows[i][15].ToString() != "")
                {
                    XElement PVV_CV = new XElement("PVV_CV");

                    PVV_CV.Value = tableKBC.Rows[i][15].ToString();

                    Keyset.Add(PVV_CV);
                }

                // MK_KEY (column 16) and Option (column 17) follow all pairs and are also written
                // only when non-empty.
                if (tableKBC.Rows[i][16].ToString() != "")
                {
                    XElement MK_KEY = new XElement("MK_KEY");

                    MK_KEY.Value = tableKBC.Rows[i][16].ToString();

                    Keyset.Add(MK_KEY);
                }

                if (tableKBC.Rows[i][17].ToString() != "")
                {
                    XElement OPTION = new XElement("Option");

                    OPTION.Value = tableKBC.Rows[i][17].ToString();

                    Keyset.Add(OPTION);
                }

                Keys.Add(Keyset);
            }

            // Adding both in one call keeps MAC_LEN as the first child of MetaData, ahead of Keys,
            // whatever the number of rows.
            MetaData.Add(MAC_LEN, Keys);

            doc.Add(MetaData);

            // Fixed target under Xml\KeysDict, replaced wholesale by each call.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\ClearValues.xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\ClearValues.xml");
        }

        /// <summary>
        /// Writes PublicKeys.xml with PublicKey rows directly under the EMVCheck root, without a
        /// container element. Columns 0 to 4 are all written on every row, even when blank, so each
        /// PublicKey has exactly five children.
        /// </summary>
        public static void savePublicKeys(DataTable tableKPC)
        {
            XDocument doc = new XDocument();

            XElement EMVCheck = new XElement("EMVCheck");


            for (int j = 0; j <= tableKPC.Rows.Count - 1; j += 1)
            {

                XElement PublicKey = new XElement("PublicKey");

                XElement RID = new XElement("RID");
                RID.Value = tableKPC.Rows[j][0].ToString();
                PublicKey.Add(RID);

                XElement Index = new XElement("Index");
                Index.Value = tableKPC.Rows[j][1].ToString();
                PublicKey.Add(Index);

                XElement Modulus = new XElement("Modulus");
                Modulus.Value = tableKPC.Rows[j][2].ToString();
                PublicKey.Add(Modulus);

                XElement Exponent = new XElement("Exponent");
                Exponent.Value = tableKPC.Rows[j][3].ToString();
                PublicKey.Add(Exponent);

                // DATE is the cell's ToString text. If that column holds DateTime values, the text
                // follows the current culture's default format rather than a fixed one.
                XElement DATE = new XElement("DATE");
                DATE.Value = tableKPC.Rows[j][4].ToString();
                PublicKey.Add(DATE);

                EMVCheck.Add(PublicKey);
            }

            doc.Add(EMVCheck);

            // Lives in Xml\KeysDict alongside the encoder and clear-value files and is replaced on
            // every call.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\PublicKeys.xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\PublicKeys.xml");
        }

        /// <summary>
        /// Writes TagsTerminal.xml with TagTerm rows directly under EMVCheck, from seven columns (0
        /// to 6). All fields are written unconditionally.
        /// </summary>
        public static void saveTermTags(DataTable tableTT)
        {
            XDocument doc = new XDocument();

            XElement EMVCheck = new XElement("EMVCheck");


            for (int j = 0; j <= tableTT.Rows.Count - 1; j += 1)
            {

                XElement TagTerm = new XElement("TagTerm");

                XElement Tag = new XElement("Tag");
                Tag.Value = tableTT.Rows[j][0].ToString();
                TagTerm.Add(Tag);

                XElement RID = new XElement("RID");
                RID.Value = tableTT.Rows[j][1].ToString();
                TagTerm.Add(RID);

                XElement Name = new XElement("Name");
                Name.Value = tableTT.Rows[j][2].ToString();
                TagTerm.Add(Name);

                // Value comes from column 3. That column exists only in the terminal-tag grid,
                // which pushes Format, Length and Detail to columns 4 to 6.
                XElement Value = new XElement("Value");
                Value.Value = tableTT.Rows[j][3].ToString();
                TagTerm.Add(Value);

                XElement Format = new XElement("Format");
                Format.Value = tableTT.Rows[j][4].ToString();
                TagTerm.Add(Format);

                XElement Length = new XElement("Length");
                Length.Value = tableTT.Rows[j][5].ToString();
                TagTerm.Add(Length);

                XElement Detail = new XElement("Detail");
                Detail.Value = tableTT.Rows[j][6].ToString();
                TagTerm.Add(Detail);

                EMVCheck.Add(TagTerm);
            }

            doc.Add(EMVCheck);

            // This file sits directly in Xml, not in KeysDict, so it needs only the Xml folder to
            // exist.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\TagsTerminal.xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\TagsTerminal.xml");
        }

        /// <summary>
        /// Writes TagsEmv.xml in the same shape as saveTermTags, but with TagEmv rows and no Value
        /// field. Six columns (0 to 5) are read.
        /// </summary>
        public static void saveTagsEmv(DataTable tableTT)
        {
            XDocument doc = new XDocument();

            XElement EMVCheck = new XElement("EMVCheck");


            for (int j = 0; j <= tableTT.Rows.Count - 1; j += 1)
            {

                XElement TagEmv = new XElement("TagEmv");

                XElement Tag = new XElement("Tag");
                Tag.Value = tableTT.Rows[j][0].ToString();
                TagEmv.Add(Tag);

                XElement RID = new XElement("RID");
                RID.Value = tableTT.Rows[j][1].ToString();
                TagEmv.Add(RID);

                XElement Name = new XElement("Name");
                Name.Value = tableTT.Rows[j][2].ToString();
                TagEmv.Add(Name);

                // Without a Value column, Format is read from column 3. In saveTermTags, column 3
                // feeds Value. The two grids therefore differ by one position from Format onward.
                XElement Format = new XElement("Format");
                Format.Value = tableTT.Rows[j][3].ToString();
                TagEmv.Add(Format);

                XElement Length = new XElement("Length");
                Length.Value = tableTT.Rows[j][4].ToString();
                TagEmv.Add(Length);

                XElement Detail = new XElement("Detail");
                Detail.Value = tableTT.Rows[j][5].ToString();
                TagEmv.Add(Detail);

                EMVCheck.Add(TagEmv);
            }

            doc.Add(EMVCheck);

            // Like TagsTerminal.xml, this file lives directly in the Xml folder.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\TagsEmv.xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\TagsEmv.xml");
        }

        /// <summary>
        /// Writes ApplicationList.xml from three columns per row (AID, Name, Payment), all written
        /// on every row.
        /// </summary>
        public static void saveAppList(DataTable tableAL)
        {
            XDocument doc = new XDocument();

            // The local variable is named EMVCheck, but the root element written is NewDataSet,
            // the default name of a DataSet, with one Application element per row beneath it.
            XElement EMVCheck = new XElement("NewDataSet");
            
            for (int j = 0; j <= tableAL.Rows.Count - 1; j += 1)
            {

                XElement app = new XElement("Application");

                XElement AID = new XElement("AID");
                AID.Value = tableAL.Rows[j][0].ToString();
                app.Add(AID);

                XElement Name = new XElement("Name");
                Name.Value = tableAL.Rows[j][1].ToString();
                app.Add(Name);

                XElement payment= new XElement("Payment");
                payment.Value = tableAL.Rows[j][2].ToString();
                app.Add(payment);

                EMVCheck.Add(app);

            }

            doc.Add(EMVCheck);

            // Same delete-then-save replacement as the other KeysDict files, here for
            // ApplicationList.xml.
            File.Delete(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\ApplicationList.xml");

            doc.Save(System.IO.Directory.GetCurrentDirectory() + @"\Xml\KeysDict\ApplicationList.xml");
        }
    }
}
