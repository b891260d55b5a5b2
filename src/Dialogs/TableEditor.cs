using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    /// <summary>
    /// Редактор таблицы справочника: "Сохранить" вызывает save и закрывает окно;
    /// закрытие без сохранения отменяет правки в таблице.
    /// </summary>
    public class TableEditor : Form
    {
        public TableEditor(string title, DataTable table, Action save)
        {
            Text = title;
            Size = new Size(900, 560);
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            DataGridView g = grid(table);
            Controls.Add(g);
            Controls.Add(bar(g, button("Сохранить", () => { if (trySave(g, save)) Close(); }), button("Закрыть", Close)));
            FormClosed += (s, e) => table.RejectChanges();
        }

        /// <summary>Таблица, связанная с DataTable; текущее содержимое принимается как исходное.
        /// Строки добавляются и удаляются кнопками полосы bar (строка новой записи DataGridView под Mono добавляет пустые строки).</summary>
        public static DataGridView grid(DataTable table)
        {
            table.AcceptChanges();
            DataGridView g = new DataGridView { Dock = DockStyle.Fill, DataSource = table, AllowUserToAddRows = false, AllowUserToDeleteRows = false };
            // ширина по содержимому после привязки (режим AutoSizeColumnsMode падает под Mono при привязке)
            g.DataBindingComplete += (s, e) => g.AutoResizeColumns(DataGridViewAutoSizeColumnsMode.AllCells);
            g.CellEndEdit += (s, e) => g.AutoResizeColumn(e.ColumnIndex, DataGridViewAutoSizeColumnMode.AllCells);
            return g;
        }

        /// <summary>Завершает правку, вызывает save; ошибку показывает сообщением.</summary>
        public static bool trySave(DataGridView g, Action save)
        {
            g.EndEdit();
            g.BindingContext[g.DataSource].EndCurrentEdit();
            // удаленные строки убираются из таблицы до записи (SaveDict читает все строки)
            ((DataTable)g.DataSource).AcceptChanges();
            try
            {
                save();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Не удалось сохранить изменения:\r\n" + ex.Message, "Внимание!");
                return false;
            }
        }

        public static Button button(string text, Action click)
        {
            Button b = new Button { Text = text, AutoSize = true };
            b.Click += (s, e) => click();
            return b;
        }

        /// <summary>Полоса внизу: "Добавить строку", "Удалить строку" для g и остальные элементы.</summary>
        public static FlowLayoutPanel bar(DataGridView g, params Control[] controls)
        {
            DataTable table = (DataTable)g.DataSource;
            FlowLayoutPanel p = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(4) };
            p.Controls.Add(button("Добавить строку", () =>
            {
                DataRow row = table.NewRow();
                foreach (DataColumn c in table.Columns)
                    if (c.DataType == typeof(bool))
                        row[c] = false;
                table.Rows.Add(row);
            }));
            p.Controls.Add(button("Удалить строку", () => (g.CurrentRow?.DataBoundItem as DataRowView)?.Row.Delete()));
            p.Controls.AddRange(controls);
            return p;
        }
    }
}
