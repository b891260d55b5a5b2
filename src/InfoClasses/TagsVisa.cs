/*
 * Reads a fixed list of 27 tags from a smart card and turns each answer into a tree node for
 * display, with a table that maps nested tags to display names. The constructor does all the work.
 * It builds the parent/child name table, asks the card for each tag in list order with
 * SmartCard.GetData and logs every exchange. Command and status strings are collected into out
 * lists whose positions line up with the tag list. Each read adds one child under the out root: a
 * parsed subtree when the status is exactly "9000", otherwise a placeholder record marked "Not
 * found on card". The static getTableVisa separately builds a new table with the same child rows
 * but without the top-level template rows.
 */
using System.Collections.Generic;
using System.Data;
using System;
using EMVCheckKNew2018.Tree;
using EMWCheckKNew2018;

namespace EMVCheckKNew2018.InfoClasses
{
    /// <summary>
    /// Results leave the instance through the constructor's out parameters rather than through
    /// return values or properties; the only public state left afterwards is listNow.
    /// </summary>
    public class TagsVisa
    {
        #region variables

        /// <summary>
        /// Null until the constructor reaches its assignment near the end. From then on it refers
        /// to the same List object as tagsVisa, not a copy, so adding or removing entries through
        /// listNow changes this instance's tag list too.
        /// </summary>
        public List<string> listNow;
        /// <summary>
        /// Set from the constructor argument. Inside the constructor the parameter of the same name
        /// hides this field, so the GetData calls there go through the parameter, which refers to
        /// the same reader object.
        /// </summary>
        private SmartCard cardReader = null;
        /// <summary>
        /// The 27 tags read from the card; their order fixes the order of root's children and of
        /// the coms and sws entries. Six of them (BF58, BF5B, BF56, BF57, BF55, BF59) start with
        /// byte BF, which under BER-TLV marks a constructed object, and those six are exactly the
        /// parents that have rows in the name table. The 9F tags are primitive and have no child
        /// rows. readonly stops the field from being reassigned, but the list contents can still
        /// change, including through listNow.
        /// </summary>
        private readonly List<string> tagsVisa = new List<string>() {
            "BF58",
            "BF5B",
            "9F51",
            "9F52",
            "9F36",
            "9F68",
            "BF56",
            "BF57",
            "BF55",
            "9F73",
            "9F56",
            "9F57",
            "9F13",
            "9F4F",
            "9F17",
            "BF59",
            "9F5C",
            "9F72",
            "9F53",
            "9F5E",
            "9F58",
            "9F59",
            "9F54",
            "9F78",
            "9F77",
            "9F79",
            "9F7D",
        };


        #endregion

        /// <summary>
        /// Every card exchange happens here, at construction time. root, coms and sws are created
        /// fresh inside, so callers get new objects rather than having their own lists filled. When
        /// the loop completes, each list holds one entry per tag and root holds one child per tag,
        /// all in tagsVisa order. selAid.aid is read on every iteration in both branches, so a null
        /// selAid throws on the first tag once the card call has returned.
        /// </summary>
        public TagsVisa(SmartCard cardReader,
            selApp selAid,
            out TreeNode<RecordTag> root,
            out List<string> coms,
            out List<string> sws)
        {
            // Keeps a reference to the reader on the instance; the loop below calls the parameter
            // directly.
            this.cardReader = cardReader;
            // Empty root; the loop adds exactly one child per requested tag, either a parsed
            // subtree or a placeholder record.
            root = new TreeNode<RecordTag>();
            // coms and sws are filled together: index i of each belongs to the i-th tag of
            // listNow. With the 27 tags shown, both end with 27 entries, failed reads included.
            coms = new List<string>();
            sws = new List<string>();
            #region tags

            // Name table handed to CreateTree on every successful read. It is rebuilt on every
            // construction and is not stored on the instance, so it lives only as long as the
            // objects it was passed to keep it.
            DataTable tagsTable;
            tagsTable = new DataTable("Tags");
            // Three string columns in this order: TagParent is the enclosing template, TagChild
            // the nested tag, Name its display text. Rows.Add below fills columns by position, so
            // every row must give its values in this same order.
            DataColumn colTagParent = new DataColumn("TagParent", typeof(string));
            tagsTable.Columns.Add(colTagParent);
            DataColumn colTagChild = new DataColumn("TagChild", typeof(string));
            tagsTable.Columns.Add(colTagChild);
            DataColumn colName = new DataColumn("Name", typeof(string));
            tagsTable.Columns.Add(colName);

            // A row with an empty TagParent declares a top-level template itself, and its children
            // follow it. There are six such rows (BF5B, BF57, BF56, BF55, BF58, BF59), and
            // getTableVisa has none of them.
            tagsTable.Rows.Add("", "BF5B", "Other");
            // Child tags are unique only within one parent. DF10, for example, is listed under
            // BF56, BF57, BF58 and BF59 with four different names, so a match in this table needs
            // both TagParent and TagChild, not the child tag alone.
            tagsTable.Rows.Add("BF5B", "DF01", "Application Capabilities");
            tagsTable.Rows.Add("BF5B", "DF02", "Profile Selection File Entry");
            // BF57 has 81 children: five banks of sixteen (DF5x, DF6x, DF1x, DF2x and DF3x,
            // indexed 0 to F by the last hex digit) plus the single DF71.
            tagsTable.Rows.Add("", "BF57", "Consecutive Transaction Counter International (Country/ Limit/ Country Limit/ Upper Limit)");
            // In this bank the last hex digit of the tag matches the index in the name, so DF5A is
            // country A and DF5F is country F.
            tagsTable.Rows.Add("BF57", "DF50", "Consecutive Transaction Counter International Country 0 (CTCIC 0)");
            tagsTable.Rows.Add("BF57", "DF51", "Consecutive Transaction Counter International Country 1 (CTCIC 1)");
            tagsTable.Rows.Add("BF57", "DF52", "Consecutive Transaction Counter International Country 2 (CTCIC 2)");
            tagsTable.Rows.Add("BF57", "DF53", "Consecutive Transaction Counter International Country 3 (CTCIC 3)");
            tagsTable.Rows.Add("BF57", "DF54", "Consecutive Transaction Counter International Country 4 (CTCIC 4)");
            tagsTable.Rows.Add("BF57", "DF55", "Consecutive Transaction Counter International Country 5 (CTCIC 5)");
            tagsTable.Rows.Add("BF57", "DF56", "Consecutive Transaction Counter International Country 6 (CTCIC 6)");
            tagsTable.Rows.Add("BF57", "DF57", "Consecutive Transaction Counter International Country 7 (CTCIC 7)");
            tagsTable.Rows.Add("BF57", "DF58", "Consecutive Transaction Counter International Country 8 (CTCIC 8)");
            tagsTable.Rows.Add("BF57", "DF59", "Consecutive Transaction Counter International Country 9 (CTCIC 9)");
            tagsTable.Rows.Add("BF57", "DF5A", "Consecutive Transaction Counter International Country A (CTCIC A)");
            tagsTable.Rows.Add("BF57", "DF5B", "Consecutive Transaction Counter International Country B (CTCIC B)");
            tagsTable.Rows.Add("BF57", "DF5C", "Consecutive Transaction Counter International Country C (CTCIC C)");
            tagsTable.Rows.Add("BF57", "DF5D", "Consecutive Transaction Counter International Country D (CTCIC D)");
            tagsTable.Rows.Add("BF57", "DF5E", "Consecutive Transaction Counter International Country E (CTCIC E)");
            tagsTable.Rows.Add("BF57", "DF5F", "Consecutive Transaction Counter International Country F (CTCIC F)");

            // DF71 is the only BF57 child outside the five indexed banks, and its name has no
            // index. It sits between the country counters and the country limits, which only
            // affects row order.
            tagsTable.Rows.Add("BF57", "DF71", "Consecutive Transaction International Upper Limit (CTIUL)");
            // Country limit bank. DF60 to DF6F pair with the country counters DF50 to DF5F by
            // their last digit; for example DF63 and DF53 both carry index 3.
            tagsTable.Rows.Add("BF57", "DF60", "Consecutive Transaction Counter International Country Limit 0 (CTCICL 0)");
            tagsTable.Rows.Add("BF57", "DF61", "Consecutive Transaction Counter International Country Limit 1 (CTCICL 1)");
            tagsTable.Rows.Add("BF57", "DF62", "Consecutive Transaction Counter International Country Limit 2 (CTCICL 2)");
            tagsTable.Rows.Add("BF57", "DF63", "Consecutive Transaction Counter International Country Limit 3 (CTCICL 3)");
            tagsTable.Rows.Add("BF57", "DF64", "Consecutive Transaction Counter International Country Limit 4 (CTCICL 4)");
            tagsTable.Rows.Add("BF57", "DF65", "Consecutive Transaction Counter International Country Limit 5 (CTCICL 5)");
            tagsTable.Rows.Add("BF57", "DF66", "Consecutive Transaction Counter International Country Limit 6 (CTCICL 6)");
            tagsTable.Rows.Add("BF57", "DF67", "Consecutive Transaction Counter International Country Limit 7 (CTCICL 7)");
            tagsTable.Rows.Add("BF57", "DF68", "Consecutive Transaction Counter International Country Limit 8 (CTCICL 8)");
            tagsTable.Rows.Add("BF57", "DF69", "Consecutive Transaction Counter International Country Limit 9 (CTCICL 9)");
            tagsTable.Rows.Add("BF57", "DF6A", "Consecutive Transaction Counter International Country Limit A (CTCICL A)");
            tagsTable.Rows.Add("BF57", "DF6B", "Consecutive Transaction Counter International Country Limit B (CTCICL B)");
            tagsTable.Rows.Add("BF57", "DF6C", "Consecutive Transaction Counter International Country Limit C (CTCICL C)");
            tagsTable.Rows.Add("BF57", "DF6D", "Consecutive Transaction Counter International Country Limit D (CTCICL D)");
            tagsTable.Rows.Add("BF57", "DF6E", "Consecutive Transaction Counter International Country Limit E (CTCICL E)");
            tagsTable.Rows.Add("BF57", "DF6F", "Consecutive Transaction Counter International Country Limit F (CTCICL F)");

            // International counter bank DF10 to DF1F. The same child numbers come back under
            // BF56, BF58 and BF59 with other names, which is why parent and child must be matched
            // together.
            tagsTable.Rows.Add("BF57", "DF10", "Consecutive Transaction Counter International 0 (CTCI 0)");
            tagsTable.Rows.Add("BF57", "DF11", "Consecutive Transaction Counter International 1 (CTCI 1)");
            tagsTable.Rows.Add("BF57", "DF12", "Consecutive Transaction Counter International 2 (CTCI 2)");
            tagsTable.Rows.Add("BF57", "DF13", "Consecutive Transaction Counter International 3 (CTCI 3)");
            tagsTable.Rows.Add("BF57", "DF14", "Consecutive Transaction Counter International 4 (CTCI 4)");
            tagsTable.Rows.Add("BF57", "DF15", "Consecutive Transaction Counter International 5 (CTCI 5)");
            tagsTable.Rows.Add("BF57", "DF16", "Consecutive Transaction Counter International 6 (CTCI 6)");
            tagsTable.Rows.Add("BF57", "DF17", "Consecutive Transaction Counter International 7 (CTCI 7)");
            tagsTable.Rows.Add("BF57", "DF18", "Consecutive Transaction Counter International 8 (CTCI 8)");
            tagsTable.Rows.Add("BF57", "DF19", "Consecutive Transaction Counter International 9 (CTCI 9)");
            tagsTable.Rows.Add("BF57", "DF1A", "Consecutive Transaction Counter International A (CTCI A)");
            tagsTable.Rows.Add("BF57", "DF1B", "Consecutive Transaction Counter International B (CTCI B)");
            tagsTable.Rows.Add("BF57", "DF1C", "Consecutive Transaction Counter International C (CTCI C)");
            tagsTable.Rows.Add("BF57", "DF1D", "Consecutive Transaction Counter International D (CTCI D)");
            tagsTable.Rows.Add("BF57", "DF1E", "Consecutive Transaction Counter International E (CTCI E)");
            tagsTable.Rows.Add("BF57", "DF1F", "Consecutive Transaction Counter International F (CTCI F)");

            // In this bank the index appears only inside the parentheses, so DF2C is named
            // "Consecutive Transaction Counter International Limit (CTCIL C)". Text that searches
            // names for an index has to look there.
            tagsTable.Rows.Add("BF57", "DF20", "Consecutive Transaction Counter International Limit (CTCIL 0)");
            tagsTable.Rows.Add("BF57", "DF21", "Consecutive Transaction Counter International Limit (CTCIL 1)");
            tagsTable.Rows.Add("BF57", "DF22", "Consecutive Transaction Counter International Limit (CTCIL 2)");
            tagsTable.Rows.Add("BF57", "DF23", "Consecutive Transaction Counter International Limit (CTCIL 3)");
            tagsTable.Rows.Add("BF57", "DF24", "Consecutive Transaction Counter International Limit (CTCIL 4)");
            tagsTable.Rows.Add("BF57", "DF25", "Consecutive Transaction Counter International Limit (CTCIL 5)");
            tagsTable.Rows.Add("BF57", "DF26", "Consecutive Transaction Counter International Limit (CTCIL 6)");
            tagsTable.Rows.Add("BF57", "DF27", "Consecutive Transaction Counter International Limit (CTCIL 7)");
            tagsTable.Rows.Add("BF57", "DF28", "Consecutive Transaction Counter International Limit (CTCIL 8)");
            tagsTable.Rows.Add("BF57", "DF29", "Consecutive Transaction Counter International Limit (CTCIL 9)");
            tagsTable.Rows.Add("BF57", "DF2A", "Consecutive Transaction Counter International Limit (CTCIL A)");
            tagsTable.Rows.Add("BF57", "DF2B", "Consecutive Transaction Counter International Limit (CTCIL B)");
            tagsTable.Rows.Add("BF57", "DF2C", "Consecutive Transaction Counter International Limit (CTCIL C)");
            tagsTable.Rows.Add("BF57", "DF2D", "Consecutive Transaction Counter International Limit (CTCIL D)");
            tagsTable.Rows.Add("BF57", "DF2E", "Consecutive Transaction Counter International Limit (CTCIL E)");
            tagsTable.Rows.Add("BF57", "DF2F", "Consecutive Transaction Counter International Limit (CTCIL F)");

            // Upper limit bank DF30 to DF3F under BF57. DF71 above carries the same base name with
            // no index.
            tagsTable.Rows.Add("BF57", "DF30", "Consecutive Transaction International Upper Limit 0 (CTIUL 0)");
            tagsTable.Rows.Add("BF57", "DF31", "Consecutive Transaction International Upper Limit 1 (CTIUL 1)");
            tagsTable.Rows.Add("BF57", "DF32", "Consecutive Transaction International Upper Limit 2 (CTIUL 2)");
            tagsTable.Rows.Add("BF57", "DF33", "Consecutive Transaction International Upper Limit 3 (CTIUL 3)");
            tagsTable.Rows.Add("BF57", "DF34", "Consecutive Transaction International Upper Limit 4 (CTIUL 4)");
            tagsTable.Rows.Add("BF57", "DF35", "Consecutive Transaction International Upper Limit 5 (CTIUL 5)");
            tagsTable.Rows.Add("BF57", "DF36", "Consecutive Transaction International Upper Limit 6 (CTIUL 6)");
            tagsTable.Rows.Add("BF57", "DF37", "Consecutive Transaction International Upper Limit 7 (CTIUL 7)");
            tagsTable.Rows.Add("BF57", "DF38", "Consecutive Transaction International Upper Limit 8 (CTIUL 8)");
            tagsTable.Rows.Add("BF57", "DF39", "Consecutive Transaction International Upper Limit 9 (CTIUL 9)");
            tagsTable.Rows.Add("BF57", "DF3A", "Consecutive Transaction International Upper Limit A (CTIUL A)");
            tagsTable.Rows.Add("BF57", "DF3B", "Consecutive Transaction International Upper Limit B (CTIUL B)");
            tagsTable.Rows.Add("BF57", "DF3C", "Consecutive Transaction International Upper Limit C (CTIUL C)");
            tagsTable.Rows.Add("BF57", "DF3D", "Consecutive Transaction International Upper Limit D (CTIUL D)");
            tagsTable.Rows.Add("BF57", "DF3E", "Consecutive Transaction International Upper Limit E (CTIUL E)");
            tagsTable.Rows.Add("BF57", "DF3F", "Consecutive Transaction International Upper Limit F (CTIUL F)");


            // BF56 has 48 children in three sixteen-entry banks: DF1x counters, DF2x limits and
            // DF3x upper limits.
            tagsTable.Rows.Add("", "BF56", "Consecutive Transaction Counter (Limit/ Upper Limit)");
            // Within BF56 the last hex digit is the index across all three banks, so counter DF17,
            // limit DF27 and upper limit DF37 all belong to index 7.
            tagsTable.Rows.Add("BF56", "DF10", "Consecutive Transaction Counter 0 (CTC 0)");
            tagsTable.Rows.Add("BF56", "DF11", "Consecutive Transaction Counter 1 (CTC 1)");
            tagsTable.Rows.Add("BF56", "DF12", "Consecutive Transaction Counter 2 (CTC 2)");
            tagsTable.Rows.Add("BF56", "DF13", "Consecutive Transaction Counter 3 (CTC 3)");
            tagsTable.Rows.Add("BF56", "DF14", "Consecutive Transaction Counter 4 (CTC 4)");
            tagsTable.Rows.Add("BF56", "DF15", "Consecutive Transaction Counter 5 (CTC 5)");
            tagsTable.Rows.Add("BF56", "DF16", "Consecutive Transaction Counter 6 (CTC 6)");
            tagsTable.Rows.Add("BF56", "DF17", "Consecutive Transaction Counter 7 (CTC 7)");
            tagsTable.Rows.Add("BF56", "DF18", "Consecutive Transaction Counter 8 (CTC 8)");
            tagsTable.Rows.Add("BF56", "DF19", "Consecutive Transaction Counter 9 (CTC 9)");
            tagsTable.Rows.Add("BF56", "DF1A", "Consecutive Transaction Counter A (CTC A)");
            tagsTable.Rows.Add("BF56", "DF1B", "Consecutive Transaction Counter B (CTC B)");
            tagsTable.Rows.Add("BF56", "DF1C", "Consecutive Transaction Counter C (CTC C)");
            tagsTable.Rows.Add("BF56", "DF1D", "Consecutive Transaction Counter D (CTC D)");
            tagsTable.Rows.Add("BF56", "DF1E", "Consecutive Transaction Counter E (CTC E)");
            tagsTable.Rows.Add("BF56", "DF1F", "Consecutive Transaction Counter F (CTC F)");
            // Limit bank, indexed by the last hex digit like the counter bank above.
            tagsTable.Rows.Add("BF56", "DF20", "Consecutive Transaction Counter Limit 0 (CTCL 0)");
            tagsTable.Rows.Add("BF56", "DF21", "Consecutive Transaction Counter Limit 1 (CTCL 1)");
            tagsTable.Rows.Add("BF56", "DF22", "Consecutive Transaction Counter Limit 2 (CTCL 2)");
            tagsTable.Rows.Add("BF56", "DF23", "Consecutive Transaction Counter Limit 3 (CTCL 3)");
            tagsTable.Rows.Add("BF56", "DF24", "Consecutive Transaction Counter Limit 4 (CTCL 4)");
            tagsTable.Rows.Add("BF56", "DF25", "Consecutive Transaction Counter Limit 5 (CTCL 5)");
            tagsTable.Rows.Add("BF56", "DF26", "Consecutive Transaction Counter Limit 6 (CTCL 6)");
            tagsTable.Rows.Add("BF56", "DF27", "Consecutive Transaction Counter Limit 7 (CTCL 7)");
            tagsTable.Rows.Add("BF56", "DF28", "Consecutive Transaction Counter Limit 8 (CTCL 8)");
            tagsTable.Rows.Add("BF56", "DF29", "Consecutive Transaction Counter Limit 9 (CTCL 9)");
            tagsTable.Rows.Add("BF56", "DF2A", "Consecutive Transaction Counter Limit A (CTCL A)");
            tagsTable.Rows.Add("BF56", "DF2B", "Consecutive Transaction Counter Limit B (CTCL B)");
            tagsTable.Rows.Add("BF56", "DF2C", "Consecutive Transaction Counter Limit C (CTCL C)");
            tagsTable.Rows.Add("BF56", "DF2D", "Consecutive Transaction Counter Limit D (CTCL D)");
            tagsTable.Rows.Add("BF56", "DF2E", "Consecutive Transaction Counter Limit E (CTCL E)");
            tagsTable.Rows.Add("BF56", "DF2F", "Consecutive Transaction Counter Limit F (CTCL F)");

            // Upper limit bank, completing the 48 BF56 children.
            tagsTable.Rows.Add("BF56", "DF30", "Consecutive Transaction Counter Upper Limit 0 (CTCUL 0)");
            tagsTable.Rows.Add("BF56", "DF31", "Consecutive Transaction Counter Upper Limit 1 (CTCUL 1)");
            tagsTable.Rows.Add("BF56", "DF32", "Consecutive Transaction Counter Upper Limit 2 (CTCUL 2)");
            tagsTable.Rows.Add("BF56", "DF33", "Consecutive Transaction Counter Upper Limit 3 (CTCUL 3)");
            tagsTable.Rows.Add("BF56", "DF34", "Consecutive Transaction Counter Upper Limit 4 (CTCUL 4)");
            tagsTable.Rows.Add("BF56", "DF35", "Consecutive Transaction Counter Upper Limit 5 (CTCUL 5)");
            tagsTable.Rows.Add("BF56", "DF36", "Consecutive Transaction Counter Upper Limit 6 (CTCUL 6)");
            tagsTable.Rows.Add("BF56", "DF37", "Consecutive Transaction Counter Upper Limit 7 (CTCUL 7)");
            tagsTable.Rows.Add("BF56", "DF38", "Consecutive Transaction Counter Upper Limit 8 (CTCUL 8)");
            tagsTable.Rows.Add("BF56", "DF39", "Consecutive Transaction Counter Upper Limit 9 (CTCUL 9)");
            tagsTable.Rows.Add("BF56", "DF3A", "Consecutive Transaction Counter Upper Limit A (CTCUL A)");
            tagsTable.Rows.Add("BF56", "DF3B", "Consecutive Transaction Counter Upper Limit B (CTCUL B)");
            tagsTable.Rows.Add("BF56", "DF3C", "Consecutive Transaction Counter Upper Limit C (CTCUL C)");
            tagsTable.Rows.Add("BF56", "DF3D", "Consecutive Transaction Counter Upper Limit D (CTCUL D)");
            tagsTable.Rows.Add("BF56", "DF3E", "Consecutive Transaction Counter Upper Limit E (CTCUL E)");
            tagsTable.Rows.Add("BF56", "DF3F", "Consecutive Transaction Counter Upper Limit F (CTCUL F)");

            // BF55 has ten children. Here the second hex digit of the tag steps instead of the
            // last: DF11, DF21, DF31, DF41, DF51, DF71, DF91, DFA1, DFB1, DFC1.
            tagsTable.Rows.Add("", "BF55", "Contactless Transaction Counter (Lower Limit/ Upper Limit/ VLP)");
            // The counter and its lower and upper limits, at DF11, DF21 and DF31.
            tagsTable.Rows.Add("BF55", "DF11", "Contactless Transaction Counter (CLTC)");
            tagsTable.Rows.Add("BF55", "DF21", "Contactless Transaction Counter Lower Limit (CLTCLL)");
            tagsTable.Rows.Add("BF55", "DF31", "Contactless Transaction Counter Upper Limit (CLTCUL)");

            // Three names appear twice under BF55: DF51 and DF91 are both "VLP Available Funds",
            // DF71 and DFB1 are both "VLP Funds Limit", and DF41 and DFC1 are both "VLP Single
            // Transaction Limit". A name alone therefore does not identify a BF55 child.
            tagsTable.Rows.Add("BF55", "DF41", "VLP Single Transaction Limit");
            tagsTable.Rows.Add("BF55", "DF51", "VLP Available Funds");
            tagsTable.Rows.Add("BF55", "DF71", "VLP Funds Limit");
            tagsTable.Rows.Add("BF55", "DF91", "VLP Available Funds");
            tagsTable.Rows.Add("BF55", "DFB1", "VLP Funds Limit");



            // DFA1 is the only reset threshold row. Together with DFC1 it is added after DFB1, so
            // in this group row order is not tag order.
            tagsTable.Rows.Add("BF55", "DFA1", "VLP Reset Threshold");
            tagsTable.Rows.Add("BF55", "DFC1", "VLP Single Transaction Limit");

            // BF58 follows the same pattern as BF56: 48 children in three banks of sixteen, namely
            // amounts (DF1x), limits (DF2x) and upper limits (DF3x).
            tagsTable.Rows.Add("", "BF58", "Cumulative Total Transaction Amount (Upper Limit/ Limit)");
            // The last hex digit is the index, so DF1A is amount A.
            tagsTable.Rows.Add("BF58", "DF10", "Cumulative Total Transaction Amount 0 (CTTA 0)");
            tagsTable.Rows.Add("BF58", "DF11", "Cumulative Total Transaction Amount 1 (CTTA 1)");
            tagsTable.Rows.Add("BF58", "DF12", "Cumulative Total Transaction Amount 2 (CTTA 2)");
            tagsTable.Rows.Add("BF58", "DF13", "Cumulative Total Transaction Amount 3 (CTTA 3)");
            tagsTable.Rows.Add("BF58", "DF14", "Cumulative Total Transaction Amount 4 (CTTA 4)");
            tagsTable.Rows.Add("BF58", "DF15", "Cumulative Total Transaction Amount 5 (CTTA 5)");
            tagsTable.Rows.Add("BF58", "DF16", "Cumulative Total Transaction Amount 6 (CTTA 6)");
            tagsTable.Rows.Add("BF58", "DF17", "Cumulative Total Transaction Amount 7 (CTTA 7)");
            tagsTable.Rows.Add("BF58", "DF18", "Cumulative Total Transaction Amount 8 (CTTA 8)");
            tagsTable.Rows.Add("BF58", "DF19", "Cumulative Total Transaction Amount 9 (CTTA 9)");
            tagsTable.Rows.Add("BF58", "DF1A", "Cumulative Total Transaction Amount A (CTTA A)");
            tagsTable.Rows.Add("BF58", "DF1B", "Cumulative Total Transaction Amount B (CTTA B)");
            tagsTable.Rows.Add("BF58", "DF1C", "Cumulative Total Transaction Amount C (CTTA C)");
            tagsTable.Rows.Add("BF58", "DF1D", "Cumulative Total Transaction Amount D (CTTA D)");
            tagsTable.Rows.Add("BF58", "DF1E", "Cumulative Total Transaction Amount E (CTTA E)");
            tagsTable.Rows.Add("BF58", "DF1F", "Cumulative Total Transaction Amount F (CTTA F)");
            // Limit bank; DF2A is limit A, the limit that goes with amount DF1A.
            tagsTable.Rows.Add("BF58", "DF20", "Cumulative Total Transaction Amount Limit 0 (CTTAL 0)");
            tagsTable.Rows.Add("BF58", "DF21", "Cumulative Total Transaction Amount Limit 1 (CTTAL 1)");
            tagsTable.Rows.Add("BF58", "DF22", "Cumulative Total Transaction Amount Limit 2 (CTTAL 2)");
            tagsTable.Rows.Add("BF58", "DF23", "Cumulative Total Transaction Amount Limit 3 (CTTAL 3)");
            tagsTable.Rows.Add("BF58", "DF24", "Cumulative Total Transaction Amount Limit 4 (CTTAL 4)");
            tagsTable.Rows.Add("BF58", "DF25", "Cumulative Total Transaction Amount Limit 5 (CTTAL 5)");
            tagsTable.Rows.Add("BF58", "DF26", "Cumulative Total Transaction Amount Limit 6 (CTTAL 6)");
            tagsTable.Rows.Add("BF58", "DF27", "Cumulative Total Transaction Amount Limit 7 (CTTAL 7)");
            tagsTable.Rows.Add("BF58", "DF28", "Cumulative Total Transaction Amount Limit 8 (CTTAL 8)");
            tagsTable.Rows.Add("BF58", "DF29", "Cumulative Total Transaction Amount Limit 9 (CTTAL 9)");
            tagsTable.Rows.Add("BF58", "DF2A", "Cumulative Total Transaction Amount Limit A (CTTAL A)");
            tagsTable.Rows.Add("BF58", "DF2B", "Cumulative Total Transaction Amount Limit B (CTTAL B)");
            tagsTable.Rows.Add("BF58", "DF2C", "Cumulative Total Transaction Amount Limit C (CTTAL C)");
            tagsTable.Rows.Add("BF58", "DF2D", "Cumulative Total Transaction Amount Limit D (CTTAL D)");
            tagsTable.Rows.Add("BF58", "DF2E", "Cumulative Total Transaction Amount Limit E (CTTAL E)");
            tagsTable.Rows.Add("BF58", "DF2F", "Cumulative Total Transaction Amount Limit F (CTTAL F)");
            // Upper limit bank, closing BF58 with DF3F as upper limit F.
            tagsTable.Rows.Add("BF58", "DF30", "Cumulative Total Transaction Amount Upper Limit 0 (CTTAUL 0)");
            tagsTable.Rows.Add("BF58", "DF31", "Cumulative Total Transaction Amount Upper Limit 1 (CTTAUL 1)");
            tagsTable.Rows.Add("BF58", "DF32", "Cumulative Total Transaction Amount Upper Limit 2 (CTTAUL 2)");
            tagsTable.Rows.Add("BF58", "DF33", "Cumulative Total Transaction Amount Upper Limit 3 (CTTAUL 3)");
            tagsTable.Rows.Add("BF58", "DF34", "Cumulative Total Transaction Amount Upper Limit 4 (CTTAUL 4)");
            tagsTable.Rows.Add("BF58", "DF35", "Cumulative Total Transaction Amount Upper Limit 5 (CTTAUL 5)");
            tagsTable.Rows.Add("BF58", "DF36", "Cumulative Total Transaction Amount Upper Limit 6 (CTTAUL 6)");
            tagsTable.Rows.Add("BF58", "DF37", "Cumulative Total Transaction Amount Upper Limit 7 (CTTAUL 7)");
            tagsTable.Rows.Add("BF58", "DF38", "Cumulative Total Transaction Amount Upper Limit 8 (CTTAUL 8)");
            tagsTable.Rows.Add("BF58", "DF39", "Cumulative Total Transaction Amount Upper Limit 9 (CTTAUL 9)");
            tagsTable.Rows.Add("BF58", "DF3A", "Cumulative Total Transaction Amount Upper Limit A (CTTAUL A)");
            tagsTable.Rows.Add("BF58", "DF3B", "Cumulative Total Transaction Amount Upper Limit B (CTTAUL B)");
            tagsTable.Rows.Add("BF58", "DF3C", "Cumulative Total Transaction Amount Upper Limit C (CTTAUL C)");
            tagsTable.Rows.Add("BF58", "DF3D", "Cumulative Total Transaction Amount Upper Limit D (CTTAUL D)");
            tagsTable.Rows.Add("BF58", "DF3E", "Cumulative Total Transaction Amount Upper Limit E (CTTAUL E)");
            tagsTable.Rows.Add("BF58", "DF3F", "Cumulative Total Transaction Amount Upper Limit F (CTTAUL F)");

            // BF59 has one bank of sixteen children, DF10 to DF1F, whose names end in the same
            // index as the tag's last hex digit.
            tagsTable.Rows.Add("", "BF59", "Profile Control");
            // Up to here the table holds 211 rows: six template rows plus 205 children.
            tagsTable.Rows.Add("BF59", "DF10", "Profile Control 0");
            tagsTable.Rows.Add("BF59", "DF11", "Profile Control 1");
            tagsTable.Rows.Add("BF59", "DF12", "Profile Control 2");
            tagsTable.Rows.Add("BF59", "DF13", "Profile Control 3");
            tagsTable.Rows.Add("BF59", "DF14", "Profile Control 4");
            tagsTable.Rows.Add("BF59", "DF15", "Profile Control 5");
            tagsTable.Rows.Add("BF59", "DF16", "Profile Control 6");
            tagsTable.Rows.Add("BF59", "DF17", "Profile Control 7");
            tagsTable.Rows.Add("BF59", "DF18", "Profile Control 8");
            tagsTable.Rows.Add("BF59", "DF19", "Profile Control 9");
            tagsTable.Rows.Add("BF59", "DF1A", "Profile Control A");
            tagsTable.Rows.Add("BF59", "DF1B", "Profile Control B");
            tagsTable.Rows.Add("BF59", "DF1C", "Profile Control C");
            tagsTable.Rows.Add("BF59", "DF1D", "Profile Control D");
            tagsTable.Rows.Add("BF59", "DF1E", "Profile Control E");
            tagsTable.Rows.Add("BF59", "DF1F", "Profile Control F");

            // Assigns the reference, not a copy, so listNow and tagsVisa are the same list from
            // here on, and the loop walks it. Adding to or removing from the list inside the loop
            // would make the foreach throw InvalidOperationException on its next step.
            listNow = tagsVisa;

            // Declared outside the loop and overwritten through out on every GetData call, so
            // after the loop they hold only the last tag's values. The per-tag values are kept in
            // coms and sws.
            string sw;
            string com;
            // One card call per tag, in list order. A status other than "9000" does not stop the
            // loop; only an exception thrown by a call inside it would. In that case root, coms
            // and sws hold only the tags read before it.
            foreach (string tag in listNow)
            {
                // Returns the response data and reports the status and the command through out
                // parameters. C# requires out parameters to be assigned before a normal return, so
                // sw and com always hold this call's values here.
                var data = cardReader.GetData(tag, out sw, out com);
                // Recorded before the status is checked, so failed reads are kept as well and both
                // lists stay index-aligned with listNow.
                coms.Add(com);
                sws.Add(sw);
                // Logs every exchange, found or not: the command, the status, the returned data,
                // and the value Tagging.tag builds from the command, 45 and the status.
                Logs.writeLog("GetData", com, sw, data, Tagging.tag(com, 45, sw));
                #region add to table tag
                // Only the exact string "9000", the ISO/IEC 7816 status for normal completion,
                // counts as found. Any other value takes the placeholder branch, including a null
                // sw or the same digits written differently, such as with a space. The #region and
                // #endregion lines between this block and the else are preprocessor directives, so
                // they do not break the pairing of if and else.
                if (sw == "9000")
                {
                    // Parses the returned data into a subtree using the AID slice
                    // Global.SubstringN takes with 0 and 10, and the name table built above. The
                    // failure path below passes the same slice to the name lookup, so both paths
                    // name tags against the same AID key.
                    CreateTree myTree = new CreateTree(data, Global.SubstringN(selAid.aid, 0, 10), tagsTable);
                    // Attaches the subtree's root node rather than the CreateTree object, so each
                    // found tag adds exactly one direct child whose own children come from the
                    // parsed data.
                    root.AddChild(myTree.root);
                }
                #endregion add to table tag
                else
                {
                    // Placeholder that lets a missing tag still appear as one child of root, at
                    // the position its tag has in the list.
                    RecordTag exTag = new RecordTag();
                    exTag.numTag = tag;
                    // Fixed text in place of card data. numTag keeps the requested tag, so a read
                    // of 9F36 answered with status 6A88 gives numTag "9F36" and this text.
                    exTag.valTag = "Not found on card";
                    string full, shot;
                    // With no data to parse, the name is looked up from the requested tag and the
                    // same AID slice. full and shot only receive the method's extra outputs.
                    exTag.namTag = Global.newNamTagFind(tag, Global.SubstringN(selAid.aid, 0, 10), out full, out shot);
                    // imInd 0, failed empty, isEmpty false and right true are the same for every
                    // missing tag. Placeholders therefore differ only in numTag and namTag, with
                    // valTag telling them apart from parsed nodes.
                    exTag.imInd = 0;
                    exTag.failed = "";
                    exTag.isEmpty = false;
                    exTag.right = true;
                    // Added the same way as a parsed subtree, so when the loop completes, root's
                    // child count equals the length of the tag list whatever the card answered.
                    root.AddChild(exTag);
                }
            }

            #endregion tags
        }

        /// <summary>
        /// Builds and returns a new table on every call, so each caller can change its own copy
        /// without affecting others or the constructor. The columns match the constructor's table,
        /// and it holds the same 205 parent/child rows but none of the six rows with an empty
        /// TagParent. Template names themselves cannot be looked up here, and the rows come in a
        /// different order.
        /// </summary>
        public static DataTable getTableVisa()
        {
            // Given the same table name as in the constructor. The name only sets TableName and
            // plays no part in finding rows.
            DataTable tagsTable;
            tagsTable = new DataTable("Tags");
            // Same column order as the constructor's table. Rows.Add below is positional, so
            // parent, child and name must stay in this sequence.
            DataColumn colTagParent = new DataColumn("TagParent", typeof(string));
            tagsTable.Columns.Add(colTagParent);
            DataColumn colTagChild = new DataColumn("TagChild", typeof(string));
            tagsTable.Columns.Add(colTagChild);
            DataColumn colName = new DataColumn("Name", typeof(string));
            tagsTable.Columns.Add(colName);


            #region columns

            // Rows are grouped differently from the constructor: BF5B's DF01 opens the table while
            // DF02 comes near the end, and the BF56 counters come before the BF57 banks.
            tagsTable.Rows.Add("BF5B", "DF01", "Application Capabilities");
            // DF71 comes first in the BF57 rows here, ahead of the indexed banks, rather than
            // between the country counters and limits.
            tagsTable.Rows.Add("BF57", "DF71", "Consecutive Transaction International Upper Limit (CTIUL)");
            // BF56 counter bank DF10 to DF1F. Its limit and upper limit banks appear later, after
            // all of BF57.
            tagsTable.Rows.Add("BF56", "DF10", "Consecutive Transaction Counter 0 (CTC 0)");
            tagsTable.Rows.Add("BF56", "DF11", "Consecutive Transaction Counter 1 (CTC 1)");
            tagsTable.Rows.Add("BF56", "DF12", "Consecutive Transaction Counter 2 (CTC 2)");
            tagsTable.Rows.Add("BF56", "DF13", "Consecutive Transaction Counter 3 (CTC 3)");
            tagsTable.Rows.Add("BF56", "DF14", "Consecutive Transaction Counter 4 (CTC 4)");
            tagsTable.Rows.Add("BF56", "DF15", "Consecutive Transaction Counter 5 (CTC 5)");
            tagsTable.Rows.Add("BF56", "DF16", "Consecutive Transaction Counter 6 (CTC 6)");
            tagsTable.Rows.Add("BF56", "DF17", "Consecutive Transaction Counter 7 (CTC 7)");
            tagsTable.Rows.Add("BF56", "DF18", "Consecutive Transaction Counter 8 (CTC 8)");
            tagsTable.Rows.Add("BF56", "DF19", "Consecutive Transaction Counter 9 (CTC 9)");
            tagsTable.Rows.Add("BF56", "DF1A", "Consecutive Transaction Counter A (CTC A)");
            tagsTable.Rows.Add("BF56", "DF1B", "Consecutive Transaction Counter B (CTC B)");
            tagsTable.Rows.Add("BF56", "DF1C", "Consecutive Transaction Counter C (CTC C)");
            tagsTable.Rows.Add("BF56", "DF1D", "Consecutive Transaction Counter D (CTC D)");
            tagsTable.Rows.Add("BF56", "DF1E", "Consecutive Transaction Counter E (CTC E)");
            tagsTable.Rows.Add("BF56", "DF1F", "Consecutive Transaction Counter F (CTC F)");
            // BF57 country counters and then country limits, paired by last digit as in the
            // constructor's table.
            tagsTable.Rows.Add("BF57", "DF50", "Consecutive Transaction Counter International Country 0 (CTCIC 0)");
            tagsTable.Rows.Add("BF57", "DF51", "Consecutive Transaction Counter International Country 1 (CTCIC 1)");
            tagsTable.Rows.Add("BF57", "DF52", "Consecutive Transaction Counter International Country 2 (CTCIC 2)");
            tagsTable.Rows.Add("BF57", "DF53", "Consecutive Transaction Counter International Country 3 (CTCIC 3)");
            tagsTable.Rows.Add("BF57", "DF54", "Consecutive Transaction Counter International Country 4 (CTCIC 4)");
            tagsTable.Rows.Add("BF57", "DF55", "Consecutive Transaction Counter International Country 5 (CTCIC 5)");
            tagsTable.Rows.Add("BF57", "DF56", "Consecutive Transaction Counter International Country 6 (CTCIC 6)");
            tagsTable.Rows.Add("BF57", "DF57", "Consecutive Transaction Counter International Country 7 (CTCIC 7)");
            tagsTable.Rows.Add("BF57", "DF58", "Consecutive Transaction Counter International Country 8 (CTCIC 8)");
            tagsTable.Rows.Add("BF57", "DF59", "Consecutive Transaction Counter International Country 9 (CTCIC 9)");
            tagsTable.Rows.Add("BF57", "DF5A", "Consecutive Transaction Counter International Country A (CTCIC A)");
            tagsTable.Rows.Add("BF57", "DF5B", "Consecutive Transaction Counter International Country B (CTCIC B)");
            tagsTable.Rows.Add("BF57", "DF5C", "Consecutive Transaction Counter International Country C (CTCIC C)");
            tagsTable.Rows.Add("BF57", "DF5D", "Consecutive Transaction Counter International Country D (CTCIC D)");
            tagsTable.Rows.Add("BF57", "DF5E", "Consecutive Transaction Counter International Country E (CTCIC E)");
            tagsTable.Rows.Add("BF57", "DF5F", "Consecutive Transaction Counter International Country F (CTCIC F)");
            // Country limit bank DF60 to DF6F, same names as in the constructor.
            tagsTable.Rows.Add("BF57", "DF60", "Consecutive Transaction Counter International Country Limit 0 (CTCICL 0)");
            tagsTable.Rows.Add("BF57", "DF61", "Consecutive Transaction Counter International Country Limit 1 (CTCICL 1)");
            tagsTable.Rows.Add("BF57", "DF62", "Consecutive Transaction Counter International Country Limit 2 (CTCICL 2)");
            tagsTable.Rows.Add("BF57", "DF63", "Consecutive Transaction Counter International Country Limit 3 (CTCICL 3)");
            tagsTable.Rows.Add("BF57", "DF64", "Consecutive Transaction Counter International Country Limit 4 (CTCICL 4)");
            tagsTable.Rows.Add("BF57", "DF65", "Consecutive Transaction Counter International Country Limit 5 (CTCICL 5)");
            tagsTable.Rows.Add("BF57", "DF66", "Consecutive Transaction Counter International Country Limit 6 (CTCICL 6)");
            tagsTable.Rows.Add("BF57", "DF67", "Consecutive Transaction Counter International Country Limit 7 (CTCICL 7)");
            tagsTable.Rows.Add("BF57", "DF68", "Consecutive Transaction Counter International Country Limit 8 (CTCICL 8)");
            tagsTable.Rows.Add("BF57", "DF69", "Consecutive Transaction Counter International Country Limit 9 (CTCICL 9)");
            tagsTable.Rows.Add("BF57", "DF6A", "Consecutive Transaction Counter International Country Limit A (CTCICL A)");
            tagsTable.Rows.Add("BF57", "DF6B", "Consecutive Transaction Counter International Country Limit B (CTCICL B)");
            tagsTable.Rows.Add("BF57", "DF6C", "Consecutive Transaction Counter International Country Limit C (CTCICL C)");
            tagsTable.Rows.Add("BF57", "DF6D", "Consecutive Transaction Counter International Country Limit D (CTCICL D)");
            tagsTable.Rows.Add("BF57", "DF6E", "Consecutive Transaction Counter International Country Limit E (CTCICL E)");
            tagsTable.Rows.Add("BF57", "DF6F", "Consecutive Transaction Counter International Country Limit F (CTCICL F)");
            // BF57 international counters DF10 to DF1F. The child numbers clash with BF56 and
            // BF58, so a lookup still needs the parent column.
            tagsTable.Rows.Add("BF57", "DF10", "Consecutive Transaction Counter International 0 (CTCI 0)");
            tagsTable.Rows.Add("BF57", "DF11", "Consecutive Transaction Counter International 1 (CTCI 1)");
            tagsTable.Rows.Add("BF57", "DF12", "Consecutive Transaction Counter International 2 (CTCI 2)");
            tagsTable.Rows.Add("BF57", "DF13", "Consecutive Transaction Counter International 3 (CTCI 3)");
            tagsTable.Rows.Add("BF57", "DF14", "Consecutive Transaction Counter International 4 (CTCI 4)");
            tagsTable.Rows.Add("BF57", "DF15", "Consecutive Transaction Counter International 5 (CTCI 5)");
            tagsTable.Rows.Add("BF57", "DF16", "Consecutive Transaction Counter International 6 (CTCI 6)");
            tagsTable.Rows.Add("BF57", "DF17", "Consecutive Transaction Counter International 7 (CTCI 7)");
            tagsTable.Rows.Add("BF57", "DF18", "Consecutive Transaction Counter International 8 (CTCI 8)");
            tagsTable.Rows.Add("BF57", "DF19", "Consecutive Transaction Counter International 9 (CTCI 9)");
            tagsTable.Rows.Add("BF57", "DF1A", "Consecutive Transaction Counter International A (CTCI A)");
            tagsTable.Rows.Add("BF57", "DF1B", "Consecutive Transaction Counter International B (CTCI B)");
            tagsTable.Rows.Add("BF57", "DF1C", "Consecutive Transaction Counter International C (CTCI C)");
            tagsTable.Rows.Add("BF57", "DF1D", "Consecutive Transaction Counter International D (CTCI D)");
            tagsTable.Rows.Add("BF57", "DF1E", "Consecutive Transaction Counter International E (CTCI E)");
            tagsTable.Rows.Add("BF57", "DF1F", "Consecutive Transaction Counter International F (CTCI F)");
            // BF57 limit bank with the index only inside the parentheses, the same names as in the
            // constructor.
            tagsTable.Rows.Add("BF57", "DF20", "Consecutive Transaction Counter International Limit (CTCIL 0)");
            tagsTable.Rows.Add("BF57", "DF21", "Consecutive Transaction Counter International Limit (CTCIL 1)");
            tagsTable.Rows.Add("BF57", "DF22", "Consecutive Transaction Counter International Limit (CTCIL 2)");
            tagsTable.Rows.Add("BF57", "DF23", "Consecutive Transaction Counter International Limit (CTCIL 3)");
            tagsTable.Rows.Add("BF57", "DF24", "Consecutive Transaction Counter International Limit (CTCIL 4)");
            tagsTable.Rows.Add("BF57", "DF25", "Consecutive Transaction Counter International Limit (CTCIL 5)");
            tagsTable.Rows.Add("BF57", "DF26", "Consecutive Transaction Counter International Limit (CTCIL 6)");
            tagsTable.Rows.Add("BF57", "DF27", "Consecutive Transaction Counter International Limit (CTCIL 7)");
            tagsTable.Rows.Add("BF57", "DF28", "Consecutive Transaction Counter International Limit (CTCIL 8)");
            tagsTable.Rows.Add("BF57", "DF29", "Consecutive Transaction Counter International Limit (CTCIL 9)");
            tagsTable.Rows.Add("BF57", "DF2A", "Consecutive Transaction Counter International Limit (CTCIL A)");
            tagsTable.Rows.Add("BF57", "DF2B", "Consecutive Transaction Counter International Limit (CTCIL B)");
            tagsTable.Rows.Add("BF57", "DF2C", "Consecutive Transaction Counter International Limit (CTCIL C)");
            tagsTable.Rows.Add("BF57", "DF2D", "Consecutive Transaction Counter International Limit (CTCIL D)");
            tagsTable.Rows.Add("BF57", "DF2E", "Consecutive Transaction Counter International Limit (CTCIL E)");
            tagsTable.Rows.Add("BF57", "DF2F", "Consecutive Transaction Counter International Limit (CTCIL F)");
            // BF57 upper limit bank DF30 to DF3F, closing all 81 BF57 children.
            tagsTable.Rows.Add("BF57", "DF30", "Consecutive Transaction International Upper Limit 0 (CTIUL 0)");
            tagsTable.Rows.Add("BF57", "DF31", "Consecutive Transaction International Upper Limit 1 (CTIUL 1)");
            tagsTable.Rows.Add("BF57", "DF32", "Consecutive Transaction International Upper Limit 2 (CTIUL 2)");
            tagsTable.Rows.Add("BF57", "DF33", "Consecutive Transaction International Upper Limit 3 (CTIUL 3)");
            tagsTable.Rows.Add("BF57", "DF34", "Consecutive Transaction International Upper Limit 4 (CTIUL 4)");
            tagsTable.Rows.Add("BF57", "DF35", "Consecutive Transaction International Upper Limit 5 (CTIUL 5)");
            tagsTable.Rows.Add("BF57", "DF36", "Consecutive Transaction International Upper Limit 6 (CTIUL 6)");
            tagsTable.Rows.Add("BF57", "DF37", "Consecutive Transaction International Upper Limit 7 (CTIUL 7)");
            tagsTable.Rows.Add("BF57", "DF38", "Consecutive Transaction International Upper Limit 8 (CTIUL 8)");
            tagsTable.Rows.Add("BF57", "DF39", "Consecutive Transaction International Upper Limit 9 (CTIUL 9)");
            tagsTable.Rows.Add("BF57", "DF3A", "Consecutive Transaction International Upper Limit A (CTIUL A)");
            tagsTable.Rows.Add("BF57", "DF3B", "Consecutive Transaction International Upper Limit B (CTIUL B)");
            tagsTable.Rows.Add("BF57", "DF3C", "Consecutive Transaction International Upper Limit C (CTIUL C)");
            tagsTable.Rows.Add("BF57", "DF3D", "Consecutive Transaction International Upper Limit D (CTIUL D)");
            tagsTable.Rows.Add("BF57", "DF3E", "Consecutive Transaction International Upper Limit E (CTIUL E)");
            tagsTable.Rows.Add("BF57", "DF3F", "Consecutive Transaction International Upper Limit F (CTIUL F)");
            // BF56 limit bank, separated from its counter bank by the BF57 rows; order inside the
            // table does not group a parent's children together.
            tagsTable.Rows.Add("BF56", "DF20", "Consecutive Transaction Counter Limit 0 (CTCL 0)");
            tagsTable.Rows.Add("BF56", "DF21", "Consecutive Transaction Counter Limit 1 (CTCL 1)");
            tagsTable.Rows.Add("BF56", "DF22", "Consecutive Transaction Counter Limit 2 (CTCL 2)");
            tagsTable.Rows.Add("BF56", "DF23", "Consecutive Transaction Counter Limit 3 (CTCL 3)");
            tagsTable.Rows.Add("BF56", "DF24", "Consecutive Transaction Counter Limit 4 (CTCL 4)");
            tagsTable.Rows.Add("BF56", "DF25", "Consecutive Transaction Counter Limit 5 (CTCL 5)");
            tagsTable.Rows.Add("BF56", "DF26", "Consecutive Transaction Counter Limit 6 (CTCL 6)");
            tagsTable.Rows.Add("BF56", "DF27", "Consecutive Transaction Counter Limit 7 (CTCL 7)");
            tagsTable.Rows.Add("BF56", "DF28", "Consecutive Transaction Counter Limit 8 (CTCL 8)");
            tagsTable.Rows.Add("BF56", "DF29", "Consecutive Transaction Counter Limit 9 (CTCL 9)");
            tagsTable.Rows.Add("BF56", "DF2A", "Consecutive Transaction Counter Limit A (CTCL A)");
            tagsTable.Rows.Add("BF56", "DF2B", "Consecutive Transaction Counter Limit B (CTCL B)");
            tagsTable.Rows.Add("BF56", "DF2C", "Consecutive Transaction Counter Limit C (CTCL C)");
            tagsTable.Rows.Add("BF56", "DF2D", "Consecutive Transaction Counter Limit D (CTCL D)");
            tagsTable.Rows.Add("BF56", "DF2E", "Consecutive Transaction Counter Limit E (CTCL E)");
            tagsTable.Rows.Add("BF56", "DF2F", "Consecutive Transaction Counter Limit F (CTCL F)");
            // BF56 upper limit bank, completing its 48 children.
            tagsTable.Rows.Add("BF56", "DF30", "Consecutive Transaction Counter Upper Limit 0 (CTCUL 0)");
            tagsTable.Rows.Add("BF56", "DF31", "Consecutive Transaction Counter Upper Limit 1 (CTCUL 1)");
            tagsTable.Rows.Add("BF56", "DF32", "Consecutive Transaction Counter Upper Limit 2 (CTCUL 2)");
            tagsTable.Rows.Add("BF56", "DF33", "Consecutive Transaction Counter Upper Limit 3 (CTCUL 3)");
            tagsTable.Rows.Add("BF56", "DF34", "Consecutive Transaction Counter Upper Limit 4 (CTCUL 4)");
            tagsTable.Rows.Add("BF56", "DF35", "Consecutive Transaction Counter Upper Limit 5 (CTCUL 5)");
            tagsTable.Rows.Add("BF56", "DF36", "Consecutive Transaction Counter Upper Limit 6 (CTCUL 6)");
            tagsTable.Rows.Add("BF56", "DF37", "Consecutive Transaction Counter Upper Limit 7 (CTCUL 7)");
            tagsTable.Rows.Add("BF56", "DF38", "Consecutive Transaction Counter Upper Limit 8 (CTCUL 8)");
            tagsTable.Rows.Add("BF56", "DF39", "Consecutive Transaction Counter Upper Limit 9 (CTCUL 9)");
            tagsTable.Rows.Add("BF56", "DF3A", "Consecutive Transaction Counter Upper Limit A (CTCUL A)");
            tagsTable.Rows.Add("BF56", "DF3B", "Consecutive Transaction Counter Upper Limit B (CTCUL B)");
            tagsTable.Rows.Add("BF56", "DF3C", "Consecutive Transaction Counter Upper Limit C (CTCUL C)");
            tagsTable.Rows.Add("BF56", "DF3D", "Consecutive Transaction Counter Upper Limit D (CTCUL D)");
            tagsTable.Rows.Add("BF56", "DF3E", "Consecutive Transaction Counter Upper Limit E (CTCUL E)");
            tagsTable.Rows.Add("BF56", "DF3F", "Consecutive Transaction Counter Upper Limit F (CTCUL F)");
            // First six BF55 children: counter, lower limit, upper limit and three VLP values. The
            // other four (DF91, DFB1, DFA1, DFC1) come at the very end.
            tagsTable.Rows.Add("BF55", "DF11", "Contactless Transaction Counter (CLTC)");
            tagsTable.Rows.Add("BF55", "DF21", "Contactless Transaction Counter Lower Limit (CLTCLL)");
            tagsTable.Rows.Add("BF55", "DF31", "Contactless Transaction Counter Upper Limit (CLTCUL)");
            // The same duplicated names as in the constructor: DF41 and DFC1 share a name, as do
            // DF51 and DF91, and DF71 and DFB1.
            tagsTable.Rows.Add("BF55", "DF41", "VLP Single Transaction Limit");
            tagsTable.Rows.Add("BF55", "DF51", "VLP Available Funds");
            tagsTable.Rows.Add("BF55", "DF71", "VLP Funds Limit");
            // All 48 BF58 rows in one run: amounts, limits, then upper limits.
            tagsTable.Rows.Add("BF58", "DF10", "Cumulative Total Transaction Amount 0 (CTTA 0)");
            tagsTable.Rows.Add("BF58", "DF11", "Cumulative Total Transaction Amount 1 (CTTA 1)");
            tagsTable.Rows.Add("BF58", "DF12", "Cumulative Total Transaction Amount 2 (CTTA 2)");
            tagsTable.Rows.Add("BF58", "DF13", "Cumulative Total Transaction Amount 3 (CTTA 3)");
            tagsTable.Rows.Add("BF58", "DF14", "Cumulative Total Transaction Amount 4 (CTTA 4)");
            tagsTable.Rows.Add("BF58", "DF15", "Cumulative Total Transaction Amount 5 (CTTA 5)");
            tagsTable.Rows.Add("BF58", "DF16", "Cumulative Total Transaction Amount 6 (CTTA 6)");
            tagsTable.Rows.Add("BF58", "DF17", "Cumulative Total Transaction Amount 7 (CTTA 7)");
            tagsTable.Rows.Add("BF58", "DF18", "Cumulative Total Transaction Amount 8 (CTTA 8)");
            tagsTable.Rows.Add("BF58", "DF19", "Cumulative Total Transaction Amount 9 (CTTA 9)");
            tagsTable.Rows.Add("BF58", "DF1A", "Cumulative Total Transaction Amount A (CTTA A)");
            tagsTable.Rows.Add("BF58", "DF1B", "Cumulative Total Transaction Amount B (CTTA B)");
            tagsTable.Rows.Add("BF58", "DF1C", "Cumulative Total Transaction Amount C (CTTA C)");
            tagsTable.Rows.Add("BF58", "DF1D", "Cumulative Total Transaction Amount D (CTTA D)");
            tagsTable.Rows.Add("BF58", "DF1E", "Cumulative Total Transaction Amount E (CTTA E)");
            tagsTable.Rows.Add("BF58", "DF1F", "Cumulative Total Transaction Amount F (CTTA F)");
            tagsTable.Rows.Add("BF58", "DF20", "Cumulative Total Transaction Amount Limit 0 (CTTAL 0)");
            tagsTable.Rows.Add("BF58", "DF21", "Cumulative Total Transaction Amount Limit 1 (CTTAL 1)");
            tagsTable.Rows.Add("BF58", "DF22", "Cumulative Total Transaction Amount Limit 2 (CTTAL 2)");
            tagsTable.Rows.Add("BF58", "DF23", "Cumulative Total Transaction Amount Limit 3 (CTTAL 3)");
            tagsTable.Rows.Add("BF58", "DF24", "Cumulative Total Transaction Amount Limit 4 (CTTAL 4)");
            tagsTable.Rows.Add("BF58", "DF25", "Cumulative Total Transaction Amount Limit 5 (CTTAL 5)");
            tagsTable.Rows.Add("BF58", "DF26", "Cumulative Total Transaction Amount Limit 6 (CTTAL 6)");
            tagsTable.Rows.Add("BF58", "DF27", "Cumulative Total Transaction Amount Limit 7 (CTTAL 7)");
            tagsTable.Rows.Add("BF58", "DF28", "Cumulative Total Transaction Amount Limit 8 (CTTAL 8)");
            tagsTable.Rows.Add("BF58", "DF29", "Cumulative Total Transaction Amount Limit 9 (CTTAL 9)");
            tagsTable.Rows.Add("BF58", "DF2A", "Cumulative Total Transaction Amount Limit A (CTTAL A)");
            tagsTable.Rows.Add("BF58", "DF2B", "Cumulative Total Transaction Amount Limit B (CTTAL B)");
            tagsTable.Rows.Add("BF58", "DF2C", "Cumulative Total Transaction Amount Limit C (CTTAL C)");
            tagsTable.Rows.Add("BF58", "DF2D", "Cumulative Total Transaction Amount Limit D (CTTAL D)");
            tagsTable.Rows.Add("BF58", "DF2E", "Cumulative Total Transaction Amount Limit E (CTTAL E)");
            tagsTable.Rows.Add("BF58", "DF2F", "Cumulative Total Transaction Amount Limit F (CTTAL F)");
            tagsTable.Rows.Add("BF58", "DF30", "Cumulative Total Transaction Amount Upper Limit 0 (CTTAUL 0)");
            tagsTable.Rows.Add("BF58", "DF31", "Cumulative Total Transaction Amount Upper Limit 1 (CTTAUL 1)");
            tagsTable.Rows.Add("BF58", "DF32", "Cumulative Total Transaction Amount Upper Limit 2 (CTTAUL 2)");
            tagsTable.Rows.Add("BF58", "DF33", "Cumulative Total Transaction Amount Upper Limit 3 (CTTAUL 3)");
            tagsTable.Rows.Add("BF58", "DF34", "Cumulative Total Transaction Amount Upper Limit 4 (CTTAUL 4)");
            tagsTable.Rows.Add("BF58", "DF35", "Cumulative Total Transaction Amount Upper Limit 5 (CTTAUL 5)");
            tagsTable.Rows.Add("BF58", "DF36", "Cumulative Total Transaction Amount Upper Limit 6 (CTTAUL 6)");
            tagsTable.Rows.Add("BF58", "DF37", "Cumulative Total Transaction Amount Upper Limit 7 (CTTAUL 7)");
            tagsTable.Rows.Add("BF58", "DF38", "Cumulative Total Transaction Amount Upper Limit 8 (CTTAUL 8)");
            tagsTable.Rows.Add("BF58", "DF39", "Cumulative Total Transaction Amount Upper Limit 9 (CTTAUL 9)");
            tagsTable.Rows.Add("BF58", "DF3A", "Cumulative Total Transaction Amount Upper Limit A (CTTAUL A)");
            tagsTable.Rows.Add("BF58", "DF3B", "Cumulative Total Transaction Amount Upper Limit B (CTTAUL B)");
            tagsTable.Rows.Add("BF58", "DF3C", "Cumulative Total Transaction Amount Upper Limit C (CTTAUL C)");
            tagsTable.Rows.Add("BF58", "DF3D", "Cumulative Total Transaction Amount Upper Limit D (CTTAUL D)");
            tagsTable.Rows.Add("BF58", "DF3E", "Cumulative Total Transaction Amount Upper Limit E (CTTAUL E)");
            tagsTable.Rows.Add("BF58", "DF3F", "Cumulative Total Transaction Amount Upper Limit F (CTTAUL F)");
            // All sixteen BF59 profile control rows.
            tagsTable.Rows.Add("BF59", "DF10", "Profile Control 0");
            tagsTable.Rows.Add("BF59", "DF11", "Profile Control 1");
            tagsTable.Rows.Add("BF59", "DF12", "Profile Control 2");
            tagsTable.Rows.Add("BF59", "DF13", "Profile Control 3");
            tagsTable.Rows.Add("BF59", "DF14", "Profile Control 4");
            tagsTable.Rows.Add("BF59", "DF15", "Profile Control 5");
            tagsTable.Rows.Add("BF59", "DF16", "Profile Control 6");
            tagsTable.Rows.Add("BF59", "DF17", "Profile Control 7");
            tagsTable.Rows.Add("BF59", "DF18", "Profile Control 8");
            tagsTable.Rows.Add("BF59", "DF19", "Profile Control 9");
            tagsTable.Rows.Add("BF59", "DF1A", "Profile Control A");
            tagsTable.Rows.Add("BF59", "DF1B", "Profile Control B");
            tagsTable.Rows.Add("BF59", "DF1C", "Profile Control C");
            tagsTable.Rows.Add("BF59", "DF1D", "Profile Control D");
            tagsTable.Rows.Add("BF59", "DF1E", "Profile Control E");
            tagsTable.Rows.Add("BF59", "DF1F", "Profile Control F");
            // DF02 joins BF5B's DF01 from the top of the table, giving BF5B its two children.
            tagsTable.Rows.Add("BF5B", "DF02", "Profile Selection File Entry");
            // The last four BF55 rows, in the order DF91, DFB1, DFA1, DFC1 as in the constructor.
            tagsTable.Rows.Add("BF55", "DF91", "VLP Available Funds");
            tagsTable.Rows.Add("BF55", "DFB1", "VLP Funds Limit");
            tagsTable.Rows.Add("BF55", "DFA1", "VLP Reset Threshold");
            tagsTable.Rows.Add("BF55", "DFC1", "VLP Single Transaction Limit");

            #endregion columns

            // The returned table holds 205 rows, one per child listed in the constructor's table.
            return tagsTable;
        }
    }
}
