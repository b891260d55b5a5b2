using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace EMVCheckKNew2018
{
    public partial class EMVCheckMainForm : Form
    {
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(EMVCheckMainForm));
            tabControl1 = new TabControl();
            tabPage1 = new TabPage();
            button21 = new Button();
            label1 = new Label();
            groupBox2 = new GroupBox();
            comboBox2 = new ComboBox();
            groupBox3 = new GroupBox();
            comboBox3 = new ComboBox();
            groupBox1 = new GroupBox();
            comboBox1 = new ComboBox();
            tabPage2 = new TabPage();
            button32 = new Button();
            button9 = new Button();
            groupBox6 = new GroupBox();
            button3 = new Button();
            bOpenCrypt = new Button();
            groupBox5 = new GroupBox();
            button5 = new Button();
            button4 = new Button();
            tabPage3 = new TabPage();
            groupBox13 = new GroupBox();
            radioButton3 = new RadioButton();
            radioButton2 = new RadioButton();
            radioButton1 = new RadioButton();
            groupBox8 = new GroupBox();
            button46 = new Button();
            button22 = new Button();
            button13 = new Button();
            button12 = new Button();
            button11 = new Button();
            groupBox7 = new GroupBox();
            checkBox3 = new CheckBox();
            checkBox2 = new CheckBox();
            checkBox1 = new CheckBox();
            button7 = new Button();
            button8 = new Button();
            button6 = new Button();
            textBox1 = new TextBox();
            tabControl3 = new TabControl();
            tabPage6 = new TabPage();
            treeView1 = new MyTreeView();
            tabPage7 = new TabPage();
            myTreeView1 = new MyTreeView();
            button14 = new Button();
            button10 = new Button();
            progressBar1 = new ProgressBar();
            label2 = new Label();
            button15 = new Button();
            button16 = new Button();
            button17 = new Button();
            panel1 = new Panel();
            groupBox17 = new GroupBox();
            button47 = new System.Windows.Forms.Button();
            button44 = new System.Windows.Forms.Button();
            button33 = new System.Windows.Forms.Button();
            groupBox16 = new GroupBox();
            button1 = new Button();
            button2 = new Button();
            button29 = new Button();
            groupBox15 = new GroupBox();
            button43 = new Button();
            button42 = new Button();
            button41 = new Button();
            button39 = new Button();
            button40 = new Button();
            groupBox9 = new GroupBox();
            button23 = new Button();
            button20 = new Button();
            button19 = new Button();
            groupBox4 = new GroupBox();
            button38 = new Button();
            button18 = new Button();
            groupBox10 = new GroupBox();
            groupBox12 = new GroupBox();
            button30 = new Button();
            button31 = new Button();
            tabControl2 = new TabControl();
            tabPage4 = new TabPage();
            tabPage5 = new TabPage();
            groupBox11 = new GroupBox();
            button28 = new Button();
            button27 = new Button();
            button26 = new Button();
            button25 = new Button();
            button24 = new Button();
            tabPage8 = new TabPage();
            groupBox14 = new GroupBox();
            button37 = new Button();
            button36 = new Button();
            button35 = new Button();
            button34 = new Button();
            button45 = new Button();
            tabControl1.SuspendLayout();
            tabPage1.SuspendLayout();
            groupBox2.SuspendLayout();
            groupBox3.SuspendLayout();
            groupBox1.SuspendLayout();
            tabPage2.SuspendLayout();
            groupBox6.SuspendLayout();
            groupBox5.SuspendLayout();
            tabPage3.SuspendLayout();
            groupBox13.SuspendLayout();
            groupBox8.SuspendLayout();
            groupBox7.SuspendLayout();
            tabControl3.SuspendLayout();
            tabPage6.SuspendLayout();
            tabPage7.SuspendLayout();
            panel1.SuspendLayout();
            groupBox17.SuspendLayout();
            groupBox16.SuspendLayout();
            groupBox15.SuspendLayout();
            groupBox9.SuspendLayout();
            groupBox4.SuspendLayout();
            groupBox10.SuspendLayout();
            groupBox12.SuspendLayout();
            tabControl2.SuspendLayout();
            tabPage4.SuspendLayout();
            tabPage5.SuspendLayout();
            groupBox11.SuspendLayout();
            tabPage8.SuspendLayout();
            groupBox14.SuspendLayout();
            SuspendLayout();
            // 
            // tabControl1
            // 
            tabControl1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            tabControl1.Controls.Add(tabPage1);
            tabControl1.Controls.Add(tabPage2);
            tabControl1.Controls.Add(tabPage3);
            tabControl1.Location = new System.Drawing.Point(12, 12);
            tabControl1.Name = "tabControl1";
            tabControl1.SelectedIndex = 0;
            tabControl1.Size = new System.Drawing.Size(960, 121);
            tabControl1.TabIndex = 0;
            // 
            // tabPage1
            // 
            tabPage1.BackColor = Color.WhiteSmoke;
            tabPage1.Controls.Add(button21);
            tabPage1.Controls.Add(label1);
            tabPage1.Controls.Add(groupBox2);
            tabPage1.Controls.Add(groupBox3);
            tabPage1.Controls.Add(groupBox1);
            tabPage1.Location = new System.Drawing.Point(4, 22);
            tabPage1.Name = "tabPage1";
            tabPage1.Padding = new System.Windows.Forms.Padding(3);
            tabPage1.Size = new System.Drawing.Size(952, 95);
            tabPage1.TabIndex = 0;
            tabPage1.Text = "Главная";
            // 
            // button21
            // 
            button21.Location = new System.Drawing.Point(708, 23);
            button21.Name = "button21";
            button21.Size = new System.Drawing.Size(101, 50);
            button21.TabIndex = 10;
            button21.Text = "Многопоточный режим(тест)";
            button21.UseVisualStyleBackColor = true;
            button21.Visible = false;
            button21.Click += button21_Click;
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(627, 36);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(0, 15);
            label1.TabIndex = 9;
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(comboBox2);
            groupBox2.Location = new System.Drawing.Point(254, 6);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new System.Drawing.Size(242, 83);
            groupBox2.TabIndex = 6;
            groupBox2.TabStop = false;
            groupBox2.Text = "Считыватель карт бесконтакт";
            // 
            // comboBox2
            // 
            comboBox2.FormattingEnabled = true;
            comboBox2.Location = new System.Drawing.Point(6, 33);
            comboBox2.Name = "comboBox2";
            comboBox2.Size = new System.Drawing.Size(230, 21);
            comboBox2.TabIndex = 1;
            // 
            // groupBox3
            // 
            groupBox3.Controls.Add(comboBox3);
            groupBox3.Location = new System.Drawing.Point(502, 6);
            groupBox3.Name = "groupBox3";
            groupBox3.Size = new System.Drawing.Size(200, 83);
            groupBox3.TabIndex = 5;
            groupBox3.TabStop = false;
            groupBox3.Text = "Выбор дерева проверки";
            groupBox3.Visible = false;
            // 
            // comboBox3
            // 
            comboBox3.FormattingEnabled = true;
            comboBox3.Location = new System.Drawing.Point(6, 33);
            comboBox3.Name = "comboBox3";
            comboBox3.Size = new System.Drawing.Size(187, 21);
            comboBox3.TabIndex = 1;
            comboBox3.SelectedIndexChanged += comboBox3_SelectedIndexChanged;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(comboBox1);
            groupBox1.Location = new System.Drawing.Point(6, 6);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(242, 83);
            groupBox1.TabIndex = 4;
            groupBox1.TabStop = false;
            groupBox1.Text = "Считыватель карт контакт";
            // 
            // comboBox1
            // 
            comboBox1.FormattingEnabled = true;
            comboBox1.Location = new System.Drawing.Point(6, 33);
            comboBox1.Name = "comboBox1";
            comboBox1.Size = new System.Drawing.Size(230, 21);
            comboBox1.TabIndex = 0;
            // 
            // tabPage2
            // 
            tabPage2.BackColor = Color.WhiteSmoke;
            tabPage2.Controls.Add(button32);
            tabPage2.Controls.Add(button9);
            tabPage2.Controls.Add(groupBox6);
            tabPage2.Controls.Add(groupBox5);
            tabPage2.Location = new System.Drawing.Point(4, 22);
            tabPage2.Name = "tabPage2";
            tabPage2.Padding = new System.Windows.Forms.Padding(3);
            tabPage2.Size = new System.Drawing.Size(952, 95);
            tabPage2.TabIndex = 1;
            tabPage2.Text = "Параметры";
            // 
            // button32
            // 
            button32.Location = new System.Drawing.Point(519, 25);
            button32.Name = "button32";
            button32.Size = new System.Drawing.Size(78, 56);
            button32.TabIndex = 15;
            button32.Text = "Обновить лицензию";
            button32.UseVisualStyleBackColor = true;
            button32.Click += button32_Click;
            // 
            // button9
            // 
            button9.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            button9.Location = new System.Drawing.Point(871, 6);
            button9.Name = "button9";
            button9.Size = new System.Drawing.Size(75, 23);
            button9.TabIndex = 1;
            button9.Text = "button9";
            button9.UseVisualStyleBackColor = true;
            button9.Visible = false;
            button9.Click += button9_Click;
            // 
            // groupBox6
            // 
            groupBox6.Controls.Add(button3);
            groupBox6.Controls.Add(bOpenCrypt);
            groupBox6.Location = new System.Drawing.Point(192, 6);
            groupBox6.Name = "groupBox6";
            groupBox6.Size = new System.Drawing.Size(321, 82);
            groupBox6.TabIndex = 7;
            groupBox6.TabStop = false;
            groupBox6.Text = "Ключи";
            // 
            // button3
            // 
            button3.Location = new System.Drawing.Point(6, 19);
            button3.Name = "button3";
            button3.Size = new System.Drawing.Size(76, 57);
            button3.TabIndex = 3;
            button3.Text = "Публичные ключи CA";
            button3.UseVisualStyleBackColor = true;
            button3.Click += button3_Click;
            // 
            // bOpenCrypt
            // 
            bOpenCrypt.Location = new System.Drawing.Point(88, 19);
            bOpenCrypt.Name = "bOpenCrypt";
            bOpenCrypt.Size = new System.Drawing.Size(90, 57);
            bOpenCrypt.TabIndex = 14;
            bOpenCrypt.Text = "Настройки криптографии";
            bOpenCrypt.UseVisualStyleBackColor = true;
            bOpenCrypt.Click += bOpenCrypt_Click;
            // 
            // groupBox5
            // 
            groupBox5.Controls.Add(button5);
            groupBox5.Controls.Add(button4);
            groupBox5.Location = new System.Drawing.Point(6, 6);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new System.Drawing.Size(180, 82);
            groupBox5.TabIndex = 6;
            groupBox5.TabStop = false;
            groupBox5.Text = "Данные";
            // 
            // button5
            // 
            button5.Location = new System.Drawing.Point(92, 19);
            button5.Name = "button5";
            button5.Size = new System.Drawing.Size(80, 57);
            button5.TabIndex = 1;
            button5.Text = "Теги терминалы";
            button5.UseVisualStyleBackColor = true;
            button5.Click += button5_Click;
            // 
            // button4
            // 
            button4.Location = new System.Drawing.Point(6, 19);
            button4.Name = "button4";
            button4.Size = new System.Drawing.Size(80, 57);
            button4.TabIndex = 0;
            button4.Text = "Приложения";
            button4.UseVisualStyleBackColor = true;
            button4.Click += button4_Click;
            // 
            // tabPage3
            // 
            tabPage3.BackColor = Color.WhiteSmoke;
            tabPage3.Controls.Add(groupBox13);
            tabPage3.Controls.Add(groupBox8);
            tabPage3.Controls.Add(groupBox7);
            tabPage3.Controls.Add(button7);
            tabPage3.Location = new System.Drawing.Point(4, 22);
            tabPage3.Name = "tabPage3";
            tabPage3.Size = new System.Drawing.Size(952, 95);
            tabPage3.TabIndex = 2;
            tabPage3.Text = "Настройки";
            // 
            // groupBox13
            // 
            groupBox13.Controls.Add(radioButton3);
            groupBox13.Controls.Add(radioButton2);
            groupBox13.Controls.Add(radioButton1);
            groupBox13.Location = new System.Drawing.Point(226, 4);
            groupBox13.Name = "groupBox13";
            groupBox13.Size = new System.Drawing.Size(127, 88);
            groupBox13.TabIndex = 4;
            groupBox13.TabStop = false;
            groupBox13.Text = "Криптография";
            // 
            // radioButton3
            // 
            radioButton3.AutoSize = true;
            radioButton3.Location = new System.Drawing.Point(6, 64);
            radioButton3.Name = "radioButton3";
            radioButton3.Size = new System.Drawing.Size(91, 19);
            radioButton3.TabIndex = 2;
            radioButton3.TabStop = true;
            radioButton3.Text = "На SafeNet";
            radioButton3.UseVisualStyleBackColor = true;
            // 
            // radioButton2
            // 
            radioButton2.AutoSize = true;
            radioButton2.Location = new System.Drawing.Point(6, 41);
            radioButton2.Name = "radioButton2";
            radioButton2.Size = new System.Drawing.Size(84, 19);
            radioButton2.TabIndex = 1;
            radioButton2.TabStop = true;
            radioButton2.Text = "На Thales";
            radioButton2.UseVisualStyleBackColor = true;
            // 
            // radioButton1
            // 
            radioButton1.AutoSize = true;
            radioButton1.Location = new System.Drawing.Point(6, 18);
            radioButton1.Name = "radioButton1";
            radioButton1.Size = new System.Drawing.Size(132, 19);
            radioButton1.TabIndex = 0;
            radioButton1.TabStop = true;
            radioButton1.Text = "На чистых ключах";
            radioButton1.UseVisualStyleBackColor = true;
            // 
            // groupBox8
            // 
            groupBox8.Controls.Add(button46);
            groupBox8.Controls.Add(button22);
            groupBox8.Controls.Add(button13);
            groupBox8.Controls.Add(button12);
            groupBox8.Controls.Add(button11);
            groupBox8.Location = new System.Drawing.Point(359, 3);
            groupBox8.Name = "groupBox8";
            groupBox8.Size = new System.Drawing.Size(462, 89);
            groupBox8.TabIndex = 3;
            groupBox8.TabStop = false;
            groupBox8.Text = "About";
            // 
            // button46
            // 
            button46.Location = new System.Drawing.Point(188, 19);
            button46.Name = "button46";
            button46.Size = new System.Drawing.Size(85, 62);
            button46.TabIndex = 5;
            button46.Text = "Проверить обновление программы";
            button46.UseVisualStyleBackColor = true;
            button46.Click += button46_Click;
            // 
            // button22
            // 
            button22.Location = new System.Drawing.Point(6, 19);
            button22.Name = "button22";
            button22.Size = new System.Drawing.Size(85, 63);
            button22.TabIndex = 4;
            button22.Text = "Импорт шифраторов и ключей";
            button22.UseVisualStyleBackColor = true;
            button22.Click += button22_Click;
            // 
            // button13
            // 
            button13.Location = new System.Drawing.Point(370, 19);
            button13.Name = "button13";
            button13.Size = new System.Drawing.Size(85, 63);
            button13.TabIndex = 2;
            button13.Text = "Помощь";
            button13.UseVisualStyleBackColor = true;
            button13.Visible = false;
            // 
            // button12
            // 
            button12.Location = new System.Drawing.Point(279, 19);
            button12.Name = "button12";
            button12.Size = new System.Drawing.Size(85, 63);
            button12.TabIndex = 1;
            button12.Text = "Обратная связь";
            button12.UseVisualStyleBackColor = true;
            button12.Visible = false;
            button12.Click += button12_Click;
            // 
            // button11
            // 
            button11.Location = new System.Drawing.Point(97, 19);
            button11.Name = "button11";
            button11.Size = new System.Drawing.Size(85, 63);
            button11.TabIndex = 0;
            button11.Text = "О программе";
            button11.UseVisualStyleBackColor = true;
            button11.Click += button11_Click;
            // 
            // groupBox7
            // 
            groupBox7.Controls.Add(checkBox3);
            groupBox7.Controls.Add(checkBox2);
            groupBox7.Controls.Add(checkBox1);
            groupBox7.Location = new System.Drawing.Point(4, 4);
            groupBox7.Name = "groupBox7";
            groupBox7.Size = new System.Drawing.Size(219, 88);
            groupBox7.TabIndex = 2;
            groupBox7.TabStop = false;
            groupBox7.Text = "Настройки проверок";
            // 
            // checkBox3
            // 
            checkBox3.AutoSize = true;
            checkBox3.Location = new System.Drawing.Point(6, 64);
            checkBox3.Name = "checkBox3";
            checkBox3.Size = new System.Drawing.Size(135, 19);
            checkBox3.TabIndex = 18;
            checkBox3.Text = "Маскировать PAN";
            checkBox3.UseVisualStyleBackColor = true;
            // 
            // checkBox2
            // 
            checkBox2.AutoSize = true;
            checkBox2.Location = new System.Drawing.Point(6, 42);
            checkBox2.Name = "checkBox2";
            checkBox2.Size = new System.Drawing.Size(175, 19);
            checkBox2.TabIndex = 17;
            checkBox2.Text = "Приводить биты в ключе";
            checkBox2.UseVisualStyleBackColor = true;
            // 
            // checkBox1
            // 
            checkBox1.AutoSize = true;
            checkBox1.Location = new System.Drawing.Point(6, 19);
            checkBox1.Name = "checkBox1";
            checkBox1.Size = new System.Drawing.Size(243, 19);
            checkBox1.TabIndex = 1;
            checkBox1.Text = "Спрашивать параметры транзакции";
            checkBox1.UseVisualStyleBackColor = true;
            checkBox1.CheckedChanged += checkBox1_CheckedChanged;
            // 
            // button7
            // 
            button7.Location = new System.Drawing.Point(871, 3);
            button7.Name = "button7";
            button7.Size = new System.Drawing.Size(75, 43);
            button7.TabIndex = 1;
            button7.Text = "button7";
            button7.UseVisualStyleBackColor = true;
            button7.Visible = false;
            button7.Click += button7_Click;
            // 
            // button8
            // 
            button8.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            button8.Location = new System.Drawing.Point(8, 580);
            button8.Name = "button8";
            button8.Size = new System.Drawing.Size(214, 20);
            button8.TabIndex = 10;
            button8.Text = "Загрузить отчет из файла";
            button8.UseVisualStyleBackColor = true;
            button8.Click += button8_Click;
            // 
            // button6
            // 
            button6.Location = new System.Drawing.Point(6, 19);
            button6.Name = "button6";
            button6.Size = new System.Drawing.Size(158, 31);
            button6.TabIndex = 0;
            button6.Text = "EMV Generic";
            button6.UseVisualStyleBackColor = true;
            button6.Click += button6_Click;
            // 
            // textBox1
            // 
            textBox1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            textBox1.Enabled = false;
            textBox1.Location = new System.Drawing.Point(8, 606);
            textBox1.Name = "textBox1";
            textBox1.Size = new System.Drawing.Size(214, 20);
            textBox1.TabIndex = 3;
            textBox1.TextChanged += textBox1_TextChanged;
            textBox1.KeyPress += textBox1_KeyPress;
            // 
            // tabControl3
            // 
            tabControl3.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            tabControl3.Controls.Add(tabPage6);
            tabControl3.Controls.Add(tabPage7);
            tabControl3.Location = new System.Drawing.Point(228, 139);
            tabControl3.Name = "tabControl3";
            tabControl3.SelectedIndex = 0;
            tabControl3.Size = new System.Drawing.Size(744, 461);
            tabControl3.TabIndex = 9;
            // 
            // tabPage6
            // 
            tabPage6.BackColor = Color.WhiteSmoke;
            tabPage6.Controls.Add(treeView1);
            tabPage6.Location = new System.Drawing.Point(4, 22);
            tabPage6.Name = "tabPage6";
            tabPage6.Padding = new System.Windows.Forms.Padding(3);
            tabPage6.Size = new System.Drawing.Size(736, 435);
            tabPage6.TabIndex = 0;
            tabPage6.Text = "Дерево транзакции";
            // 
            // treeView1
            // 
            treeView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            treeView1.BackColor = Color.WhiteSmoke;
            treeView1.Font = new System.Drawing.Font("Courier New", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
            treeView1.Indent = 20;
            treeView1.Location = new System.Drawing.Point(6, 6);
            treeView1.Name = "treeView1";
            treeView1.Size = new System.Drawing.Size(724, 423);
            treeView1.TabIndex = 1;
            treeView1.NodeMouseClick += treeView1_NodeMouseClick;
            // 
            // tabPage7
            // 
            tabPage7.BackColor = Color.WhiteSmoke;
            tabPage7.Controls.Add(myTreeView1);
            tabPage7.Location = new System.Drawing.Point(4, 22);
            tabPage7.Name = "tabPage7";
            tabPage7.Padding = new System.Windows.Forms.Padding(3);
            tabPage7.Size = new System.Drawing.Size(736, 435);
            tabPage7.TabIndex = 1;
            tabPage7.Text = "Прочитанные теги";
            // 
            // myTreeView1
            // 
            myTreeView1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            myTreeView1.BackColor = Color.WhiteSmoke;
            myTreeView1.Font = new System.Drawing.Font("Courier New", 12F, FontStyle.Regular, GraphicsUnit.Point, 204);
            myTreeView1.Indent = 20;
            myTreeView1.Location = new System.Drawing.Point(6, 7);
            myTreeView1.Name = "myTreeView1";
            myTreeView1.Size = new System.Drawing.Size(724, 421);
            myTreeView1.TabIndex = 2;
            myTreeView1.NodeMouseClick += myTreeView1_NodeMouseClick;
            // 
            // button14
            // 
            button14.Location = new System.Drawing.Point(6, 19);
            button14.Name = "button14";
            button14.Size = new System.Drawing.Size(158, 31);
            button14.TabIndex = 11;
            button14.Text = "Offline Transaction";
            button14.UseVisualStyleBackColor = true;
            button14.Click += button14_Click;
            // 
            // button10
            // 
            button10.Location = new System.Drawing.Point(6, 56);
            button10.Name = "button10";
            button10.Size = new System.Drawing.Size(158, 31);
            button10.TabIndex = 2;
            button10.Text = "Verify Plaintext PIN";
            button10.UseVisualStyleBackColor = true;
            button10.Click += button10_Click;
            // 
            // progressBar1
            // 
            progressBar1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            progressBar1.Location = new System.Drawing.Point(762, 606);
            progressBar1.Name = "progressBar1";
            progressBar1.Size = new System.Drawing.Size(210, 20);
            progressBar1.Style = ProgressBarStyle.Continuous;
            progressBar1.TabIndex = 11;
            // 
            // label2
            // 
            label2.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            label2.AutoSize = true;
            label2.Location = new System.Drawing.Point(228, 609);
            label2.Name = "label2";
            label2.Size = new System.Drawing.Size(0, 15);
            label2.TabIndex = 8;
            // 
            // button15
            // 
            button15.Location = new System.Drawing.Point(6, 56);
            button15.Name = "button15";
            button15.Size = new System.Drawing.Size(158, 31);
            button15.TabIndex = 12;
            button15.Text = "Online without ODA";
            button15.UseVisualStyleBackColor = true;
            button15.Click += button15_Click;
            // 
            // button16
            // 
            button16.Location = new System.Drawing.Point(6, 93);
            button16.Name = "button16";
            button16.Size = new System.Drawing.Size(158, 31);
            button16.TabIndex = 16;
            button16.Text = "Online with ODA";
            button16.UseVisualStyleBackColor = true;
            button16.Click += button16_Click;
            // 
            // button17
            // 
            button17.Location = new System.Drawing.Point(6, 19);
            button17.Name = "button17";
            button17.Size = new System.Drawing.Size(158, 31);
            button17.TabIndex = 16;
            button17.Text = "Offline";
            button17.UseVisualStyleBackColor = true;
            button17.Click += button17_Click;
            // 
            // panel1
            // 
            panel1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            panel1.AutoScroll = true;
            panel1.Controls.Add(groupBox17);
            panel1.Controls.Add(groupBox16);
            panel1.Controls.Add(groupBox15);
            panel1.Controls.Add(groupBox9);
            panel1.Controls.Add(groupBox4);
            panel1.Controls.Add(groupBox10);
            panel1.Controls.Add(groupBox12);
            panel1.Location = new System.Drawing.Point(6, 6);
            panel1.Name = "panel1";
            panel1.Size = new System.Drawing.Size(194, 397);
            panel1.TabIndex = 2;
            // 
            // groupBox17
            // 
            groupBox17.Controls.Add(button47);
            groupBox17.Controls.Add(button44);
            groupBox17.Controls.Add(button33);
            groupBox17.Location = new System.Drawing.Point(7, 939);
            groupBox17.Name = "groupBox17";
            groupBox17.Size = new System.Drawing.Size(170, 133);
            groupBox17.TabIndex = 21;
            groupBox17.TabStop = false;
            groupBox17.Text = "JCB Contactless";
            // 
            // button47
            // 
            button47.Location = new System.Drawing.Point(6, 93);
            button47.Name = "button47";
            button47.Size = new System.Drawing.Size(158, 31);
            button47.TabIndex = 2;
            button47.Text = "button47";
            button47.UseVisualStyleBackColor = true;
            // 
            // button44
            // 
            button44.Location = new System.Drawing.Point(6, 56);
            button44.Name = "button44";
            button44.Size = new System.Drawing.Size(158, 31);
            button44.TabIndex = 1;
            button44.Text = "button44";
            button44.UseVisualStyleBackColor = true;
            button44.Click += button44_Click;
            // 
            // button33
            // 
            button33.Location = new System.Drawing.Point(6, 19);
            button33.Name = "button33";
            button33.Size = new System.Drawing.Size(158, 31);
            button33.TabIndex = 0;
            button33.Text = "button33";
            button33.UseVisualStyleBackColor = true;
            button33.Click += button33_Click;
            // 
            // groupBox16
            // 
            groupBox16.Controls.Add(button1);
            groupBox16.Controls.Add(button2);
            groupBox16.Controls.Add(button29);
            groupBox16.Location = new System.Drawing.Point(7, 592);
            groupBox16.Name = "groupBox16";
            groupBox16.Size = new System.Drawing.Size(170, 132);
            groupBox16.TabIndex = 20;
            groupBox16.TabStop = false;
            groupBox16.Text = "j";
            // 
            // button1
            // 
            button1.Location = new System.Drawing.Point(6, 93);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(158, 31);
            button1.TabIndex = 18;
            button1.Text = "Mag Stripe Transaction";
            button1.UseVisualStyleBackColor = true;
            button1.Click += button1_Click;
            // 
            // button2
            // 
            button2.Location = new System.Drawing.Point(6, 19);
            button2.Name = "button2";
            button2.Size = new System.Drawing.Size(158, 31);
            button2.TabIndex = 11;
            button2.Text = "Offline Transaction";
            button2.UseVisualStyleBackColor = true;
            button2.Click += button2_Click;
            // 
            // button29
            // 
            button29.Location = new System.Drawing.Point(6, 56);
            button29.Name = "button29";
            button29.Size = new System.Drawing.Size(158, 31);
            button29.TabIndex = 17;
            button29.Text = "Online Transaction";
            button29.UseVisualStyleBackColor = true;
            button29.Click += button29_Click;
            // 
            // groupBox15
            // 
            groupBox15.Controls.Add(button43);
            groupBox15.Controls.Add(button42);
            groupBox15.Controls.Add(button41);
            groupBox15.Controls.Add(button39);
            groupBox15.Controls.Add(button40);
            groupBox15.Location = new System.Drawing.Point(7, 730);
            groupBox15.Name = "groupBox15";
            groupBox15.Size = new System.Drawing.Size(170, 203);
            groupBox15.TabIndex = 19;
            groupBox15.TabStop = false;
            groupBox15.Text = "UnionPay ContactLess";
            // 
            // button43
            // 
            button43.Location = new System.Drawing.Point(6, 167);
            button43.Name = "button43";
            button43.Size = new System.Drawing.Size(158, 31);
            button43.TabIndex = 20;
            button43.Text = "Online (Symmetric)";
            button43.UseVisualStyleBackColor = true;
            button43.Click += button43_Click;
            // 
            // button42
            // 
            button42.Location = new System.Drawing.Point(6, 130);
            button42.Name = "button42";
            button42.Size = new System.Drawing.Size(158, 31);
            button42.TabIndex = 19;
            button42.Text = "Offline (Symmetric)";
            button42.UseVisualStyleBackColor = true;
            button42.Click += button42_Click;
            // 
            // button41
            // 
            button41.Location = new System.Drawing.Point(6, 19);
            button41.Name = "button41";
            button41.Size = new System.Drawing.Size(158, 31);
            button41.TabIndex = 18;
            button41.Text = "Offline";
            button41.UseVisualStyleBackColor = true;
            button41.Click += button41_Click;
            // 
            // button39
            // 
            button39.Location = new System.Drawing.Point(6, 56);
            button39.Name = "button39";
            button39.Size = new System.Drawing.Size(158, 31);
            button39.TabIndex = 11;
            button39.Text = "Online without ODA";
            button39.UseVisualStyleBackColor = true;
            button39.Click += button39_Click;
            // 
            // button40
            // 
            button40.Location = new System.Drawing.Point(6, 93);
            button40.Name = "button40";
            button40.Size = new System.Drawing.Size(158, 31);
            button40.TabIndex = 17;
            button40.Text = "Online with ODA";
            button40.UseVisualStyleBackColor = true;
            button40.Click += button40_Click;
            // 
            // groupBox9
            // 
            groupBox9.Controls.Add(button23);
            groupBox9.Controls.Add(button20);
            groupBox9.Controls.Add(button19);
            groupBox9.Controls.Add(button10);
            groupBox9.Controls.Add(button6);
            groupBox9.Location = new System.Drawing.Point(4, 3);
            groupBox9.Name = "groupBox9";
            groupBox9.Size = new System.Drawing.Size(170, 207);
            groupBox9.TabIndex = 2;
            groupBox9.TabStop = false;
            groupBox9.Text = "All Cards Contact";
            // 
            // button23
            // 
            button23.Location = new System.Drawing.Point(6, 93);
            button23.Name = "button23";
            button23.Size = new System.Drawing.Size(158, 31);
            button23.TabIndex = 20;
            button23.Text = "Verify Encipherment PIN";
            button23.UseVisualStyleBackColor = true;
            button23.Click += button23_Click;
            // 
            // button20
            // 
            button20.Location = new System.Drawing.Point(6, 130);
            button20.Name = "button20";
            button20.Size = new System.Drawing.Size(158, 31);
            button20.TabIndex = 19;
            button20.Text = "Offline Transaction";
            button20.UseVisualStyleBackColor = true;
            button20.Click += button20_Click;
            // 
            // button19
            // 
            button19.Location = new System.Drawing.Point(7, 167);
            button19.Name = "button19";
            button19.Size = new System.Drawing.Size(157, 31);
            button19.TabIndex = 18;
            button19.Text = "Online Transaction";
            button19.UseVisualStyleBackColor = true;
            button19.Click += button19_Click;
            // 
            // groupBox4
            // 
            groupBox4.Controls.Add(button38);
            groupBox4.Controls.Add(button14);
            groupBox4.Controls.Add(button18);
            groupBox4.Location = new System.Drawing.Point(4, 216);
            groupBox4.Name = "groupBox4";
            groupBox4.Size = new System.Drawing.Size(170, 132);
            groupBox4.TabIndex = 2;
            groupBox4.TabStop = false;
            groupBox4.Text = "MasterCard ContactLess";
            // 
            // button38
            // 
            button38.Location = new System.Drawing.Point(6, 93);
            button38.Name = "button38";
            button38.Size = new System.Drawing.Size(158, 31);
            button38.TabIndex = 18;
            button38.Text = "Mag Stripe Transaction";
            button38.UseVisualStyleBackColor = true;
            button38.Click += button38_Click;
            // 
            // button18
            // 
            button18.Location = new System.Drawing.Point(6, 56);
            button18.Name = "button18";
            button18.Size = new System.Drawing.Size(158, 31);
            button18.TabIndex = 17;
            button18.Text = "Online Transaction";
            button18.UseVisualStyleBackColor = true;
            button18.Click += button18_Click;
            // 
            // groupBox10
            // 
            groupBox10.Controls.Add(button15);
            groupBox10.Controls.Add(button16);
            groupBox10.Controls.Add(button17);
            groupBox10.Location = new System.Drawing.Point(7, 354);
            groupBox10.Name = "groupBox10";
            groupBox10.Size = new System.Drawing.Size(170, 130);
            groupBox10.TabIndex = 2;
            groupBox10.TabStop = false;
            groupBox10.Text = "VISA ContactLess";
            // 
            // groupBox12
            // 
            groupBox12.Controls.Add(button30);
            groupBox12.Controls.Add(button31);
            groupBox12.Location = new System.Drawing.Point(7, 490);
            groupBox12.Name = "groupBox12";
            groupBox12.Size = new System.Drawing.Size(170, 96);
            groupBox12.TabIndex = 18;
            groupBox12.TabStop = false;
            groupBox12.Text = "MIR ContactLess";
            // 
            // button30
            // 
            button30.Location = new System.Drawing.Point(6, 19);
            button30.Name = "button30";
            button30.Size = new System.Drawing.Size(158, 31);
            button30.TabIndex = 11;
            button30.Text = "Offline Transaction";
            button30.UseVisualStyleBackColor = true;
            button30.Click += button30_Click;
            // 
            // button31
            // 
            button31.Location = new System.Drawing.Point(6, 56);
            button31.Name = "button31";
            button31.Size = new System.Drawing.Size(158, 31);
            button31.TabIndex = 17;
            button31.Text = "Online Transaction";
            button31.UseVisualStyleBackColor = true;
            button31.Click += button31_Click;
            // 
            // tabControl2
            // 
            tabControl2.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            tabControl2.Controls.Add(tabPage4);
            tabControl2.Controls.Add(tabPage5);
            tabControl2.Controls.Add(tabPage8);
            tabControl2.Location = new System.Drawing.Point(8, 139);
            tabControl2.Name = "tabControl2";
            tabControl2.SelectedIndex = 0;
            tabControl2.Size = new System.Drawing.Size(214, 435);
            tabControl2.TabIndex = 17;
            // 
            // tabPage4
            // 
            tabPage4.Controls.Add(panel1);
            tabPage4.Location = new System.Drawing.Point(4, 22);
            tabPage4.Name = "tabPage4";
            tabPage4.Padding = new System.Windows.Forms.Padding(3);
            tabPage4.Size = new System.Drawing.Size(206, 409);
            tabPage4.TabIndex = 0;
            tabPage4.Text = "Проверки";
            tabPage4.UseVisualStyleBackColor = true;
            // 
            // tabPage5
            // 
            tabPage5.Controls.Add(groupBox11);
            tabPage5.Location = new System.Drawing.Point(4, 22);
            tabPage5.Name = "tabPage5";
            tabPage5.Padding = new System.Windows.Forms.Padding(3);
            tabPage5.Size = new System.Drawing.Size(206, 409);
            tabPage5.TabIndex = 1;
            tabPage5.Text = "Скрипты";
            tabPage5.UseVisualStyleBackColor = true;
            // 
            // groupBox11
            // 
            groupBox11.Controls.Add(button28);
            groupBox11.Controls.Add(button27);
            groupBox11.Controls.Add(button26);
            groupBox11.Controls.Add(button25);
            groupBox11.Controls.Add(button24);
            groupBox11.Location = new System.Drawing.Point(6, 6);
            groupBox11.Name = "groupBox11";
            groupBox11.Size = new System.Drawing.Size(194, 137);
            groupBox11.TabIndex = 1;
            groupBox11.TabStop = false;
            groupBox11.Text = "Contact";
            // 
            // button28
            // 
            button28.Location = new System.Drawing.Point(6, 95);
            button28.Name = "button28";
            button28.Size = new System.Drawing.Size(86, 35);
            button28.TabIndex = 4;
            button28.Text = "Update Record";
            button28.UseVisualStyleBackColor = true;
            button28.Click += button28_Click;
            // 
            // button27
            // 
            button27.Location = new System.Drawing.Point(6, 57);
            button27.Name = "button27";
            button27.Size = new System.Drawing.Size(86, 32);
            button27.TabIndex = 3;
            button27.Text = "Put Data";
            button27.UseVisualStyleBackColor = true;
            button27.Click += button27_Click;
            // 
            // button26
            // 
            button26.Location = new System.Drawing.Point(102, 57);
            button26.Name = "button26";
            button26.Size = new System.Drawing.Size(86, 32);
            button26.TabIndex = 2;
            button26.Text = "PIN Unblock";
            button26.UseVisualStyleBackColor = true;
            button26.Click += button26_Click;
            // 
            // button25
            // 
            button25.Location = new System.Drawing.Point(102, 19);
            button25.Name = "button25";
            button25.Size = new System.Drawing.Size(86, 32);
            button25.TabIndex = 1;
            button25.Text = "PIN Change";
            button25.UseVisualStyleBackColor = true;
            button25.Click += button25_Click;
            // 
            // button24
            // 
            button24.Location = new System.Drawing.Point(6, 19);
            button24.Name = "button24";
            button24.Size = new System.Drawing.Size(86, 32);
            button24.TabIndex = 0;
            button24.Text = "Get Data";
            button24.UseVisualStyleBackColor = true;
            button24.Click += button24_Click;
            // 
            // tabPage8
            // 
            tabPage8.Controls.Add(groupBox14);
            tabPage8.Location = new System.Drawing.Point(4, 22);
            tabPage8.Name = "tabPage8";
            tabPage8.Padding = new System.Windows.Forms.Padding(3);
            tabPage8.Size = new System.Drawing.Size(206, 409);
            tabPage8.TabIndex = 2;
            tabPage8.Text = "Дополнительно";
            tabPage8.UseVisualStyleBackColor = true;
            // 
            // groupBox14
            // 
            groupBox14.Controls.Add(button37);
            groupBox14.Controls.Add(button36);
            groupBox14.Controls.Add(button35);
            groupBox14.Controls.Add(button34);
            groupBox14.Location = new System.Drawing.Point(6, 6);
            groupBox14.Name = "groupBox14";
            groupBox14.Size = new System.Drawing.Size(170, 90);
            groupBox14.TabIndex = 1;
            groupBox14.TabStop = false;
            groupBox14.Text = "Проверка CVV/PVV";
            // 
            // button37
            // 
            button37.Location = new System.Drawing.Point(89, 54);
            button37.Name = "button37";
            button37.Size = new System.Drawing.Size(75, 29);
            button37.TabIndex = 3;
            button37.Text = "PVV";
            button37.UseVisualStyleBackColor = true;
            button37.Click += button37_Click;
            // 
            // button36
            // 
            button36.Location = new System.Drawing.Point(6, 54);
            button36.Name = "button36";
            button36.Size = new System.Drawing.Size(75, 29);
            button36.TabIndex = 2;
            button36.Text = "ICVV";
            button36.UseVisualStyleBackColor = true;
            button36.Click += button36_Click;
            // 
            // button35
            // 
            button35.Location = new System.Drawing.Point(89, 19);
            button35.Name = "button35";
            button35.Size = new System.Drawing.Size(75, 29);
            button35.TabIndex = 1;
            button35.Text = "CVV2";
            button35.UseVisualStyleBackColor = true;
            button35.Click += button35_Click;
            // 
            // button34
            // 
            button34.Location = new System.Drawing.Point(6, 19);
            button34.Name = "button34";
            button34.Size = new System.Drawing.Size(75, 29);
            button34.TabIndex = 0;
            button34.Text = "CVV1";
            button34.UseVisualStyleBackColor = true;
            button34.Click += button34_Click;
            // 
            // button45
            // 
            button45.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            button45.Location = new System.Drawing.Point(681, 606);
            button45.Name = "button45";
            button45.Size = new System.Drawing.Size(75, 20);
            button45.TabIndex = 18;
            button45.Text = "Найти";
            button45.UseVisualStyleBackColor = true;
            button45.Visible = false;
            button45.Click += button45_Click;
            // 
            // EMVCheckMainForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.WhiteSmoke;
            ClientSize = new System.Drawing.Size(984, 638);
            Controls.Add(button45);
            Controls.Add(tabControl2);
            Controls.Add(progressBar1);
            Controls.Add(button8);
            Controls.Add(label2);
            Controls.Add(tabControl3);
            Controls.Add(textBox1);
            Controls.Add(tabControl1);
            DoubleBuffered = true;
            Icon = (Icon)resources.GetObject("$this.Icon");
            KeyPreview = true;
            MinimumSize = new System.Drawing.Size(1000, 600);
            Name = "EMVCheckMainForm";
            Text = "EMVCheck";
            WindowState = FormWindowState.Maximized;
            FormClosing += EMVCheckMainForm_FormClosing;
            Load += EMVCheckMainForm_Load;
            KeyPress += EMVCheckMainForm_KeyPress;
            tabControl1.ResumeLayout(false);
            tabPage1.ResumeLayout(false);
            tabPage1.PerformLayout();
            groupBox2.ResumeLayout(false);
            groupBox3.ResumeLayout(false);
            groupBox1.ResumeLayout(false);
            tabPage2.ResumeLayout(false);
            groupBox6.ResumeLayout(false);
            groupBox5.ResumeLayout(false);
            tabPage3.ResumeLayout(false);
            groupBox13.ResumeLayout(false);
            groupBox13.PerformLayout();
            groupBox8.ResumeLayout(false);
            groupBox7.ResumeLayout(false);
            groupBox7.PerformLayout();
            tabControl3.ResumeLayout(false);
            tabPage6.ResumeLayout(false);
            tabPage7.ResumeLayout(false);
            panel1.ResumeLayout(false);
            groupBox17.ResumeLayout(false);
            groupBox16.ResumeLayout(false);
            groupBox15.ResumeLayout(false);
            groupBox9.ResumeLayout(false);
            groupBox4.ResumeLayout(false);
            groupBox10.ResumeLayout(false);
            groupBox12.ResumeLayout(false);
            tabControl2.ResumeLayout(false);
            tabPage4.ResumeLayout(false);
            tabPage5.ResumeLayout(false);
            groupBox11.ResumeLayout(false);
            tabPage8.ResumeLayout(false);
            groupBox14.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
