/*
 * Edits the crypto dictionaries kept in the shared Global tables: a tab for clear keys with the
 * MAC length, and one tab per encoder family. encoderPage builds each encoder tab from delegates
 * that save the encoders, save the key sets, make a row current and read the current encoder's
 * name. Grids are bound directly to the shared tables, and every save goes through
 * TableEditor.trySave. Closing the form rejects whatever edits in the five tables have not been
 * accepted.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using static EMVCheckKNew2018.TableEditor;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Настройки криптографии: открытые наборы ключей и длина MAC; шифраторы Thales и SafeNet,
    /// выбор текущего шифратора и его наборы ключей. Несохраненные правки отменяются при закрытии.
    /// </summary>
    public class CryptoSettings : Form
    {
        public CryptoSettings()
        {
            Text = "Настройки криптографии";
            Size = new Size(1000, 650);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TabControl tabs = new TabControl { Dock = DockStyle.Fill };
            Controls.Add(tabs);

            TabPage clear = new TabPage("Открытые ключи");
            DataGridView gClear = grid(Global.dictTableKBC);
            TextBox macLen = new TextBox { Text = Global.macLen, Width = 40 };
            clear.Controls.Add(gClear);
            clear.Controls.Add(bar(gClear, new Label { Text = "Длина MAC (байт):", AutoSize = true, Margin = new Padding(3, 8, 3, 3) }, macLen,
                button("Сохранить", () =>
                {
                    string len = macLen.Text.Trim();
                    // The MAC length must be a single digit: fits accepts one decimal character,
                    // and the range test then rules out 0 and 9. Example: "8" passes, while "0",
                    // "9" and "10" are refused.
                    if (!SimpleDialog.fits(len, true, 1, 1) || len[0] < '1' || len[0] > '8')
                        MessageBox.Show("Длина MAC - число от 1 до 8", "Внимание!");
                    else if (trySave(gClear, () => SaveDict.saveClearKeys(Global.dictTableKBC, len)))
                        Global.macLen = len;
                })));
            tabs.TabPages.Add(clear);

            // For Thales, making a row current loads key sets by the value in column 0 and takes
            // the HSM MAC length from column 14 of that row.
            tabs.TabPages.Add(encoderPage("Thales", Global.dictTableEnc, () => SaveDict.saveEnc(Global.dictTableEnc),
                Global.dictTableHSM, name => SaveDict.saveHSMKeys(Global.dictTableHSM, name),
                r => { Global.cryptographia.setDictEncNew(r[0].ToString()); Global.macLenHSM = r[14].ToString(); },
                () => Global.cryptographia.encoderNow?.name));
            // For SafeNet, the MAC length comes from column 6 of the chosen row instead.
            tabs.TabPages.Add(encoderPage("SafeNet", Global.dictTableSFEnc, () => SaveDict.saveSFEnc(Global.dictTableSFEnc),
                Global.dictTableSF, name => SaveDict.saveSFKeys(Global.dictTableSF, name),
                r => { Global.cryptographia.setDictSFEncNew(r[0].ToString()); Global.macLenSF = r[6].ToString(); },
                () => Global.cryptographia.safeNetNow?.name));

            FormClosed += (s, e) =>
            {
                foreach (DataTable t in new[] { Global.dictTableKBC, Global.dictTableEnc, Global.dictTableHSM, Global.dictTableSFEnc, Global.dictTableSF })
                    t.RejectChanges();
            };
        }

        /// <summary>Вкладка: таблица шифраторов сверху, наборы ключей текущего шифратора снизу.</summary>
        private static TabPage encoderPage(string title, DataTable encoders, Action saveEncoders, DataTable keys,
            Action<string> saveKeys, Action<DataRow> choose, Func<string> current)
        {
            TabPage page = new TabPage("Шифраторы " + title);
            SplitContainer split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };
            page.Controls.Add(split);
            DataGridView gEnc = grid(encoders);
            DataGridView gKeys = grid(keys);
            Label now = new Label { AutoSize = true, Margin = new Padding(3, 8, 3, 3) };
            // showNow reads the current name again on each call, so the label follows later
            // choices; a null name shows "не выбран".
            Action showNow = () => now.Text = "Текущий шифратор: " + (current() ?? "не выбран");
            showNow();

            split.Panel1.Controls.Add(gEnc);
            split.Panel1.Controls.Add(bar(gEnc, button("Сохранить шифраторы", () => trySave(gEnc, saveEncoders)),
                button("Сделать текущим", () =>
                {
                    // The row is reached through its DataRowView; with no current row, or an
                    // unbound one, the result is null and only a warning is shown.
                    DataRow row = (gEnc.CurrentRow?.DataBoundItem as DataRowView)?.Row;
                    if (row == null)
                    {
                        MessageBox.Show("Выберите шифратор в таблице", "Внимание!");
                        return;
                    }
                    try
                    {
                        // If loading fails, the error is shown and the steps below still run.
                        choose(row);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Не удалось загрузить ключи шифратора:\r\n" + ex.Message, "Внимание!");
                    }
                    // Accepting here marks whatever the choose delegate put into the key table as
                    // unchanged, so RejectChanges on close keeps it.
                    keys.AcceptChanges();
                    gKeys.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
                    showNow();
                }), now));

            split.Panel2.Controls.Add(gKeys);
            split.Panel2.Controls.Add(bar(gKeys, new Label { Text = "Наборы ключей текущего шифратора", AutoSize = true, Margin = new Padding(3, 8, 3, 3) },
                button("Сохранить ключи", () =>
                {
                    // Key sets are saved under the encoder name read at click time; with no
                    // current encoder nothing is written.
                    string name = current();
                    if (name == null)
                        MessageBox.Show("Сначала выберите текущий шифратор", "Внимание!");
                    else
                        trySave(gKeys, () => saveKeys(name));
                })));
            return page;
        }
    }
}
