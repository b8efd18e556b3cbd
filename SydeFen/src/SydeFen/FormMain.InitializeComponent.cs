/*
 * Builds the main window's tabbed controls and wires their event handlers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows.Forms;
using BrightIdeasSoftware;
using LampButtonLibrary;

namespace SydeFen
{
    public partial class FormMain : Form
    {
        /// <summary>
        /// Layout stays suspended until every control is configured, then resumes once.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormMain));
            toolTipFormMain = new ToolTip(components);
            buttonMelsecConnection = new Button();
            imageListFormMain = new ImageList(components);
            checkBoxOnlyOneTime = new CheckBox();
            buttonPing = new Button();
            buttonPingStop = new Button();
            checkBoxOnlyOneAddress = new CheckBox();
            buttonPortOpenTestStop = new Button();
            numericUpDownPortNumberEnd = new NumericUpDown();
            buttonPortOpenTest = new Button();
            numericUpDownPortNumberStart = new NumericUpDown();
            applyButton = new Button();
            labelOnlineRecordingDbFile = new Label();
            tabConPLC = new TabControl();
            TabOnline = new TabPage();
            panelHost = new Panel();
            panel1 = new Panel();
            TabHistory = new TabPage();
            panelHistoryHost = new Panel();
            statusStripHistory = new StatusStrip();
            toolStripStatusLabelHistory = new ToolStripStatusLabel();
            panelHistoryTopBar = new Panel();
            flowLayoutPanelHistory = new FlowLayoutPanel();
            CbProject = new ComboBox();
            dateTimePickerHistoryMonth = new DateTimePicker();
            CbHistoryDbFile = new ComboBox();
            labelHistoryTime = new Label();
            dateTimePickerHistoryTime = new DateTimePicker();
            nowButton = new Button();
            bwdButton = new Button();
            fwdButton = new Button();
            applySpinner = new ProgressBar();
            buttonCSV = new Button();
            tabNetTool = new TabPage();
            groupBoxPing = new GroupBox();
            labelStartAddress = new Label();
            labelEndAddress = new Label();
            label2 = new Label();
            IpAddressStart = new TextBox();
            IpAddressEnd = new TextBox();
            numericUpDownInverval = new NumericUpDown();
            groupBoxPortTest = new GroupBox();
            label1 = new Label();
            statusStripNettools = new StatusStrip();
            toolStripStatusLabelNettools = new ToolStripStatusLabel();
            dataGridViewPing = new DataGridView();
            tabPageTools = new TabPage();
            splitContainerToolsTab = new SplitContainer();
            ObjectListViewTools = new ObjectListView();
            tabOption = new TabPage();
            groupBoxVersion = new GroupBox();
            textBoxVersionInfomation = new TextBox();
            groupBoxLicense = new GroupBox();
            buttonShowLicenseDialog = new Button();
            groupBoxProjectAndFolder = new GroupBox();
            dataGridViewProject = new DataGridView();
            ProjectName = new DataGridViewTextBoxColumn();
            Folder = new DataGridViewTextBoxColumn();
            PLCType = new DataGridViewComboBoxColumn();
            Scan = new DataGridViewTextBoxColumn();
            Description = new DataGridViewTextBoxColumn();
            groupBoxLanguage = new GroupBox();
            comboBoxLanguage = new ComboBox();
            groupBox2 = new GroupBox();
            label14 = new Label();
            numericUpDownRemoveDayBefore = new NumericUpDown();
            checkBoxRemoveOldData = new CheckBox();
            groupBox1 = new GroupBox();
            radioButtonThemeDark = new RadioButton();
            radioButtonThemeLight = new RadioButton();
            checkBoxApplyThemeOnRestart = new CheckBox();
            tabLog = new TabPage();
            LampConnectionStatus = new CircleLamp();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPortNumberEnd).BeginInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPortNumberStart).BeginInit();
            tabConPLC.SuspendLayout();
            TabOnline.SuspendLayout();
            panel1.SuspendLayout();
            TabHistory.SuspendLayout();
            panelHistoryHost.SuspendLayout();
            statusStripHistory.SuspendLayout();
            panelHistoryTopBar.SuspendLayout();
            flowLayoutPanelHistory.SuspendLayout();
            tabNetTool.SuspendLayout();
            groupBoxPing.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numericUpDownInverval).BeginInit();
            groupBoxPortTest.SuspendLayout();
            statusStripNettools.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dataGridViewPing).BeginInit();
            tabPageTools.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)splitContainerToolsTab).BeginInit();
            splitContainerToolsTab.Panel1.SuspendLayout();
            splitContainerToolsTab.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)ObjectListViewTools).BeginInit();
            tabOption.SuspendLayout();
            groupBoxVersion.SuspendLayout();
            groupBoxLicense.SuspendLayout();
            groupBoxProjectAndFolder.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dataGridViewProject).BeginInit();
            groupBoxLanguage.SuspendLayout();
            groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)numericUpDownRemoveDayBefore).BeginInit();
            groupBox1.SuspendLayout();
            SuspendLayout();
            // 
            // buttonMelsecConnection
            // 
            buttonMelsecConnection.BackColor = Color.Transparent;
            buttonMelsecConnection.BackgroundImageLayout = ImageLayout.Stretch;
            buttonMelsecConnection.ImageKey = "link.png";
            buttonMelsecConnection.ImageList = imageListFormMain;
            buttonMelsecConnection.Location = new Point(5, 3);
            buttonMelsecConnection.Name = "buttonMelsecConnection";
            buttonMelsecConnection.Size = new Size(28, 28);
            buttonMelsecConnection.TabIndex = 5;
            buttonMelsecConnection.Tag = "0 // 0 == Not Use Theme";
            toolTipFormMain.SetToolTip(buttonMelsecConnection, "Melsec PLC connection settings");
            buttonMelsecConnection.UseVisualStyleBackColor = false;
            buttonMelsecConnection.Click += buttonMelsecConnection_Click;
            // 
            // imageListFormMain
            // 
            imageListFormMain.ImageStream = (ImageListStreamer)resources.GetObject("imageListFormMain.ImageStream");
            imageListFormMain.TransparentColor = Color.Transparent;
            imageListFormMain.Images.SetKeyName(0, "Apply.png");
            imageListFormMain.Images.SetKeyName(1, "clock-play.png");
            imageListFormMain.Images.SetKeyName(2, "Stop.png");
            imageListFormMain.Images.SetKeyName(3, "link.png");
            imageListFormMain.Images.SetKeyName(4, "link-off.png");
            imageListFormMain.Images.SetKeyName(5, "ping-pong.png");
            imageListFormMain.Images.SetKeyName(6, "plug.png");
            imageListFormMain.Images.SetKeyName(7, "csv.png");
            // 
            // checkBoxOnlyOneTime
            // 
            checkBoxOnlyOneTime.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            checkBoxOnlyOneTime.Location = new Point(618, 60);
            checkBoxOnlyOneTime.Name = "checkBoxOnlyOneTime";
            checkBoxOnlyOneTime.Size = new Size(126, 32);
            checkBoxOnlyOneTime.TabIndex = 70;
            checkBoxOnlyOneTime.Text = "Only one time";
            toolTipFormMain.SetToolTip(checkBoxOnlyOneTime, "Ping is checked only once.");
            checkBoxOnlyOneTime.UseVisualStyleBackColor = true;
            // 
            // buttonPing
            // 
            buttonPing.BackColor = Color.Transparent;
            buttonPing.BackgroundImageLayout = ImageLayout.None;
            buttonPing.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            buttonPing.ImageAlign = ContentAlignment.MiddleLeft;
            buttonPing.ImageKey = "ping-pong.png";
            buttonPing.ImageList = imageListFormMain;
            buttonPing.Location = new Point(263, 22);
            buttonPing.Name = "buttonPing";
            buttonPing.Size = new Size(90, 28);
            buttonPing.TabIndex = 66;
            buttonPing.Tag = "0 // 0 == Not Use Theme";
            buttonPing.Text = "Ping";
            toolTipFormMain.SetToolTip(buttonPing, "Start ping test");
            buttonPing.UseVisualStyleBackColor = false;
            buttonPing.Click += ButtonPing_Click;
            // 
            // buttonPingStop
            // 
            buttonPingStop.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            buttonPingStop.ImageAlign = ContentAlignment.MiddleLeft;
            buttonPingStop.ImageKey = "Stop.png";
            buttonPingStop.ImageList = imageListFormMain;
            buttonPingStop.Location = new Point(357, 22);
            buttonPingStop.Name = "buttonPingStop";
            buttonPingStop.Size = new Size(90, 28);
            buttonPingStop.TabIndex = 68;
            buttonPingStop.Tag = "0 // 0 == Not Use Theme";
            buttonPingStop.Text = "Stop";
            toolTipFormMain.SetToolTip(buttonPingStop, "Stop ping test");
            buttonPingStop.UseVisualStyleBackColor = true;
            buttonPingStop.Click += ButtonPingStop_Click;
            // 
            // checkBoxOnlyOneAddress
            // 
            checkBoxOnlyOneAddress.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            checkBoxOnlyOneAddress.Location = new Point(469, 60);
            checkBoxOnlyOneAddress.Name = "checkBoxOnlyOneAddress";
            checkBoxOnlyOneAddress.Size = new Size(143, 32);
            checkBoxOnlyOneAddress.TabIndex = 67;
            checkBoxOnlyOneAddress.Text = "Only this address";
            toolTipFormMain.SetToolTip(checkBoxOnlyOneAddress, "If you check the checkbox, the entered address will be verified as a pin. \r\nWhen unchecked, check pings across the same band (x.y.z.0~254).");
            checkBoxOnlyOneAddress.UseVisualStyleBackColor = true;
            // 
            // buttonPortOpenTestStop
            // 
            buttonPortOpenTestStop.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            buttonPortOpenTestStop.ImageAlign = ContentAlignment.MiddleLeft;
            buttonPortOpenTestStop.ImageKey = "Stop.png";
            buttonPortOpenTestStop.ImageList = imageListFormMain;
            buttonPortOpenTestStop.Location = new Point(357, 17);
            buttonPortOpenTestStop.Name = "buttonPortOpenTestStop";
            buttonPortOpenTestStop.Size = new Size(90, 28);
            buttonPortOpenTestStop.TabIndex = 68;
            buttonPortOpenTestStop.Tag = "0 // 0 == Not Use Theme";
            buttonPortOpenTestStop.Text = "Stop";
            toolTipFormMain.SetToolTip(buttonPortOpenTestStop, "Stop port test");
            buttonPortOpenTestStop.UseVisualStyleBackColor = true;
            buttonPortOpenTestStop.Click += buttonPortOpenTestStop_Click;
            // 
            // numericUpDownPortNumberEnd
            // 
            numericUpDownPortNumberEnd.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            numericUpDownPortNumberEnd.Location = new Point(179, 17);
            numericUpDownPortNumberEnd.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            numericUpDownPortNumberEnd.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericUpDownPortNumberEnd.Name = "numericUpDownPortNumberEnd";
            numericUpDownPortNumberEnd.Size = new Size(60, 31);
            numericUpDownPortNumberEnd.TabIndex = 72;
            numericUpDownPortNumberEnd.TextAlign = HorizontalAlignment.Right;
            toolTipFormMain.SetToolTip(numericUpDownPortNumberEnd, "Port end");
            numericUpDownPortNumberEnd.Value = new decimal(new int[] { 49162, 0, 0, 0 });
            numericUpDownPortNumberEnd.ValueChanged += numericUpDownPortNumberEnd_ValueChanged;
            // 
            // buttonPortOpenTest
            // 
            buttonPortOpenTest.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            buttonPortOpenTest.ImageAlign = ContentAlignment.MiddleLeft;
            buttonPortOpenTest.ImageKey = "plug.png";
            buttonPortOpenTest.ImageList = imageListFormMain;
            buttonPortOpenTest.Location = new Point(263, 17);
            buttonPortOpenTest.Name = "buttonPortOpenTest";
            buttonPortOpenTest.Size = new Size(90, 28);
            buttonPortOpenTest.TabIndex = 66;
            buttonPortOpenTest.Tag = "0 // 0 == Not Use Theme";
            buttonPortOpenTest.Text = "Start";
            toolTipFormMain.SetToolTip(buttonPortOpenTest, "Start Port test");
            buttonPortOpenTest.UseVisualStyleBackColor = true;
            buttonPortOpenTest.Click += buttonPortOpenTest_Click;
            // 
            // numericUpDownPortNumberStart
            // 
            numericUpDownPortNumberStart.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            numericUpDownPortNumberStart.Location = new Point(94, 17);
            numericUpDownPortNumberStart.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            numericUpDownPortNumberStart.Name = "numericUpDownPortNumberStart";
            numericUpDownPortNumberStart.Size = new Size(60, 31);
            numericUpDownPortNumberStart.TabIndex = 72;
            numericUpDownPortNumberStart.TextAlign = HorizontalAlignment.Right;
            toolTipFormMain.SetToolTip(numericUpDownPortNumberStart, "Port start");
            numericUpDownPortNumberStart.Value = new decimal(new int[] { 49152, 0, 0, 0 });
            numericUpDownPortNumberStart.ValueChanged += numericUpDownPortNumberStart_ValueChanged;
            // 
            // applyButton
            // 
            applyButton.AccessibleDescription = "Apply as Active Project";
            applyButton.AccessibleName = "Apply as Active Project";
            applyButton.AutoSize = true;
            applyButton.BackgroundImageLayout = ImageLayout.Stretch;
            applyButton.ImageKey = "Apply.png";
            applyButton.ImageList = imageListFormMain;
            applyButton.Location = new Point(626, 0);
            applyButton.Margin = new Padding(6, 0, 0, 0);
            applyButton.Name = "applyButton";
            applyButton.Size = new Size(28, 28);
            applyButton.TabIndex = 5;
            applyButton.Tag = "0";
            toolTipFormMain.SetToolTip(applyButton, "Apply as Active Project");
            applyButton.UseVisualStyleBackColor = true;
            // 
            // labelOnlineRecordingDbFile
            // 
            labelOnlineRecordingDbFile.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            labelOnlineRecordingDbFile.AutoEllipsis = true;
            labelOnlineRecordingDbFile.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            labelOnlineRecordingDbFile.Location = new Point(39, 8);
            labelOnlineRecordingDbFile.Name = "labelOnlineRecordingDbFile";
            labelOnlineRecordingDbFile.Size = new Size(1088, 17);
            labelOnlineRecordingDbFile.TabIndex = 6;
            labelOnlineRecordingDbFile.Text = "Recording DB: -";
            labelOnlineRecordingDbFile.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // tabConPLC
            // 
            tabConPLC.Controls.Add(TabOnline);
            tabConPLC.Controls.Add(TabHistory);
            tabConPLC.Controls.Add(tabNetTool);
            tabConPLC.Controls.Add(tabPageTools);
            tabConPLC.Controls.Add(tabOption);
            tabConPLC.Controls.Add(tabLog);
            tabConPLC.Dock = DockStyle.Fill;
            tabConPLC.Location = new Point(0, 0);
            tabConPLC.Name = "tabConPLC";
            tabConPLC.SelectedIndex = 0;
            tabConPLC.Size = new Size(1174, 705);
            tabConPLC.TabIndex = 0;
            tabConPLC.SelectedIndexChanged += TabConPLC_SelectedIndexChanged;
            // 
            // TabOnline
            // 
            TabOnline.Controls.Add(panelHost);
            TabOnline.Controls.Add(panel1);
            TabOnline.Location = new Point(4, 34);
            TabOnline.Name = "TabOnline";
            TabOnline.Padding = new Padding(3);
            TabOnline.Size = new Size(1166, 667);
            TabOnline.TabIndex = 0;
            TabOnline.Text = "Online";
            TabOnline.UseVisualStyleBackColor = true;
            // 
            // panelHost
            // 
            panelHost.Dock = DockStyle.Fill;
            panelHost.Location = new Point(3, 37);
            panelHost.Name = "panelHost";
            panelHost.Size = new Size(1160, 627);
            panelHost.TabIndex = 9;
            // 
            // panel1
            // 
            panel1.AutoSize = true;
            panel1.Controls.Add(buttonMelsecConnection);
            panel1.Controls.Add(labelOnlineRecordingDbFile);
            panel1.Controls.Add(LampConnectionStatus);
            panel1.Dock = DockStyle.Top;
            panel1.Location = new Point(3, 3);
            panel1.Name = "panel1";
            panel1.Size = new Size(1160, 34);
            panel1.TabIndex = 8;
            // 
            // TabHistory
            // 
            TabHistory.Controls.Add(panelHistoryHost);
            TabHistory.Controls.Add(panelHistoryTopBar);
            TabHistory.Location = new Point(4, 34);
            TabHistory.Name = "TabHistory";
            TabHistory.Padding = new Padding(3);
            TabHistory.Size = new Size(1166, 667);
            TabHistory.TabIndex = 1;
            TabHistory.Text = "History";
            TabHistory.UseVisualStyleBackColor = true;
            // 
            // panelHistoryHost
            // 
            panelHistoryHost.Controls.Add(statusStripHistory);
            panelHistoryHost.Dock = DockStyle.Fill;
            panelHistoryHost.Location = new Point(3, 40);
            panelHistoryHost.Name = "panelHistoryHost";
            panelHistoryHost.Size = new Size(1160, 624);
            panelHistoryHost.TabIndex = 1;
            // 
            // statusStripHistory
            // 
            statusStripHistory.ImageScalingSize = new Size(24, 24);
            statusStripHistory.Items.AddRange(new ToolStripItem[] { toolStripStatusLabelHistory });
            statusStripHistory.Location = new Point(0, 592);
            statusStripHistory.Name = "statusStripHistory";
            statusStripHistory.Size = new Size(1160, 32);
            statusStripHistory.TabIndex = 0;
            statusStripHistory.Text = "statusStrip1";
            // 
            // toolStripStatusLabelHistory
            // 
            toolStripStatusLabelHistory.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            toolStripStatusLabelHistory.Name = "toolStripStatusLabelHistory";
            toolStripStatusLabelHistory.Size = new Size(60, 25);
            toolStripStatusLabelHistory.Text = "Ready";
            // 
            // panelHistoryTopBar
            // 
            panelHistoryTopBar.AutoSize = true;
            panelHistoryTopBar.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            panelHistoryTopBar.Controls.Add(flowLayoutPanelHistory);
            panelHistoryTopBar.Dock = DockStyle.Top;
            panelHistoryTopBar.Location = new Point(3, 3);
            panelHistoryTopBar.Name = "panelHistoryTopBar";
            panelHistoryTopBar.Padding = new Padding(6, 0, 6, 2);
            panelHistoryTopBar.Size = new Size(1160, 37);
            panelHistoryTopBar.TabIndex = 0;
            // 
            // flowLayoutPanelHistory
            // 
            flowLayoutPanelHistory.AutoSize = true;
            flowLayoutPanelHistory.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flowLayoutPanelHistory.Controls.Add(CbProject);
            flowLayoutPanelHistory.Controls.Add(dateTimePickerHistoryMonth);
            flowLayoutPanelHistory.Controls.Add(CbHistoryDbFile);
            flowLayoutPanelHistory.Controls.Add(labelHistoryTime);
            flowLayoutPanelHistory.Controls.Add(dateTimePickerHistoryTime);
            flowLayoutPanelHistory.Controls.Add(applyButton);
            flowLayoutPanelHistory.Controls.Add(nowButton);
            flowLayoutPanelHistory.Controls.Add(bwdButton);
            flowLayoutPanelHistory.Controls.Add(fwdButton);
            flowLayoutPanelHistory.Controls.Add(applySpinner);
            flowLayoutPanelHistory.Controls.Add(buttonCSV);
            flowLayoutPanelHistory.Dock = DockStyle.Fill;
            flowLayoutPanelHistory.Location = new Point(6, 0);
            flowLayoutPanelHistory.Margin = new Padding(0);
            flowLayoutPanelHistory.Name = "flowLayoutPanelHistory";
            flowLayoutPanelHistory.Size = new Size(1148, 35);
            flowLayoutPanelHistory.TabIndex = 0;
            flowLayoutPanelHistory.WrapContents = false;
            // 
            // CbProject
            // 
            CbProject.DropDownStyle = ComboBoxStyle.DropDownList;
            CbProject.FormattingEnabled = true;
            CbProject.Location = new Point(0, 0);
            CbProject.Margin = new Padding(0, 0, 6, 0);
            CbProject.Name = "CbProject";
            CbProject.Size = new Size(209, 33);
            CbProject.TabIndex = 11;
            CbProject.SelectedIndexChanged += CbProject_SelectedIndexChanged;
            // 
            // dateTimePickerHistoryMonth
            // 
            dateTimePickerHistoryMonth.CustomFormat = "yyyy-MM";
            dateTimePickerHistoryMonth.Format = DateTimePickerFormat.Custom;
            dateTimePickerHistoryMonth.Location = new Point(215, 0);
            dateTimePickerHistoryMonth.Margin = new Padding(0, 0, 8, 0);
            dateTimePickerHistoryMonth.Name = "dateTimePickerHistoryMonth";
            dateTimePickerHistoryMonth.ShowUpDown = true;
            dateTimePickerHistoryMonth.Size = new Size(86, 31);
            dateTimePickerHistoryMonth.TabIndex = 0;
            dateTimePickerHistoryMonth.ValueChanged += dateTimePickerHistoryMonth_ValueChanged;
            // 
            // CbHistoryDbFile
            // 
            CbHistoryDbFile.FormattingEnabled = true;
            CbHistoryDbFile.Location = new Point(309, 0);
            CbHistoryDbFile.Margin = new Padding(0);
            CbHistoryDbFile.Name = "CbHistoryDbFile";
            CbHistoryDbFile.Size = new Size(170, 33);
            CbHistoryDbFile.TabIndex = 12;
            CbHistoryDbFile.TabStop = false;
            CbHistoryDbFile.TextChanged += textBoxHistoryDbFile_TextChanged;
            // 
            // labelHistoryTime
            // 
            labelHistoryTime.AutoSize = true;
            labelHistoryTime.Location = new Point(487, 0);
            labelHistoryTime.Margin = new Padding(8, 0, 4, 0);
            labelHistoryTime.Name = "labelHistoryTime";
            labelHistoryTime.Size = new Size(54, 25);
            labelHistoryTime.TabIndex = 3;
            labelHistoryTime.Text = "Time:";
            labelHistoryTime.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // dateTimePickerHistoryTime
            // 
            dateTimePickerHistoryTime.CustomFormat = "HH:mm:ss";
            dateTimePickerHistoryTime.Format = DateTimePickerFormat.Custom;
            dateTimePickerHistoryTime.Location = new Point(545, 0);
            dateTimePickerHistoryTime.Margin = new Padding(0);
            dateTimePickerHistoryTime.Name = "dateTimePickerHistoryTime";
            dateTimePickerHistoryTime.ShowUpDown = true;
            dateTimePickerHistoryTime.Size = new Size(75, 31);
            dateTimePickerHistoryTime.TabIndex = 4;
            // 
            // nowButton
            // 
            nowButton.AutoSize = true;
            nowButton.BackgroundImageLayout = ImageLayout.Stretch;
            nowButton.ImageKey = "clock-play.png";
            nowButton.ImageList = imageListFormMain;
            nowButton.Location = new Point(664, 0);
            nowButton.Margin = new Padding(10, 0, 0, 0);
            nowButton.Name = "nowButton";
            nowButton.Size = new Size(28, 28);
            nowButton.TabIndex = 6;
            nowButton.Tag = "0";
            nowButton.UseVisualStyleBackColor = true;
            // 
            // bwdButton
            // 
            bwdButton.AutoSize = true;
            bwdButton.Location = new Point(698, 0);
            bwdButton.Margin = new Padding(6, 0, 0, 0);
            bwdButton.Name = "bwdButton";
            bwdButton.Size = new Size(38, 35);
            bwdButton.TabIndex = 7;
            bwdButton.Text = "◀";
            bwdButton.UseVisualStyleBackColor = true;
            // 
            // fwdButton
            // 
            fwdButton.AutoSize = true;
            fwdButton.Location = new Point(742, 0);
            fwdButton.Margin = new Padding(6, 0, 0, 0);
            fwdButton.Name = "fwdButton";
            fwdButton.Size = new Size(38, 35);
            fwdButton.TabIndex = 8;
            fwdButton.Text = "▶";
            fwdButton.UseVisualStyleBackColor = true;
            // 
            // applySpinner
            // 
            applySpinner.Location = new Point(786, 3);
            applySpinner.Margin = new Padding(6, 3, 0, 0);
            applySpinner.MarqueeAnimationSpeed = ProjectScanDefaultIntervalMs;
            applySpinner.Name = "applySpinner";
            applySpinner.Size = new Size(163, ProjectScanMinIntervalMs);
            applySpinner.Style = ProgressBarStyle.Marquee;
            applySpinner.TabIndex = 9;
            applySpinner.Visible = false;
            // 
            // buttonCSV
            // 
            buttonCSV.BackgroundImageLayout = ImageLayout.Stretch;
            buttonCSV.ImageKey = "csv.png";
            buttonCSV.ImageList = imageListFormMain;
            buttonCSV.Location = new Point(955, 0);
            buttonCSV.Margin = new Padding(6, 0, 0, 0);
            buttonCSV.Name = "buttonCSV";
            buttonCSV.Size = new Size(28, 28);
            buttonCSV.TabIndex = 13;
            buttonCSV.Tag = "0";
            buttonCSV.UseVisualStyleBackColor = true;
            buttonCSV.Click += buttonCSV_Click;
            // 
            // tabNetTool
            // 
            tabNetTool.Controls.Add(groupBoxPing);
            tabNetTool.Controls.Add(groupBoxPortTest);
            tabNetTool.Controls.Add(statusStripNettools);
            tabNetTool.Controls.Add(dataGridViewPing);
            tabNetTool.Location = new Point(4, 34);
            tabNetTool.Name = "tabNetTool";
            tabNetTool.Size = new Size(1166, 667);
            tabNetTool.TabIndex = 4;
            tabNetTool.Text = "NetTools";
            tabNetTool.UseVisualStyleBackColor = true;
            // 
            // groupBoxPing
            // 
            groupBoxPing.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            groupBoxPing.Controls.Add(labelStartAddress);
            groupBoxPing.Controls.Add(labelEndAddress);
            groupBoxPing.Controls.Add(label2);
            groupBoxPing.Controls.Add(IpAddressStart);
            groupBoxPing.Controls.Add(IpAddressEnd);
            groupBoxPing.Controls.Add(numericUpDownInverval);
            groupBoxPing.Controls.Add(buttonPing);
            groupBoxPing.Controls.Add(buttonPingStop);
            groupBoxPing.Controls.Add(checkBoxOnlyOneTime);
            groupBoxPing.Controls.Add(checkBoxOnlyOneAddress);
            groupBoxPing.Location = new Point(8, 36);
            groupBoxPing.Name = "groupBoxPing";
            groupBoxPing.Size = new Size(1149, 98);
            groupBoxPing.TabIndex = 75;
            groupBoxPing.TabStop = false;
            groupBoxPing.Text = "Ping";
            // 
            // labelStartAddress
            // 
            labelStartAddress.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            labelStartAddress.Location = new Point(21, 25);
            labelStartAddress.Margin = new Padding(4, 0, 4, 0);
            labelStartAddress.Name = "labelStartAddress";
            labelStartAddress.Size = new Size(94, ProjectScanMinIntervalMs);
            labelStartAddress.TabIndex = 64;
            labelStartAddress.Text = "IP Address Start";
            labelStartAddress.TextAlign = ContentAlignment.MiddleRight;
            // 
            // labelEndAddress
            // 
            labelEndAddress.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            labelEndAddress.Location = new Point(21, 56);
            labelEndAddress.Margin = new Padding(4, 0, 4, 0);
            labelEndAddress.Name = "labelEndAddress";
            labelEndAddress.Size = new Size(94, ProjectScanMinIntervalMs);
            labelEndAddress.TabIndex = 64;
            labelEndAddress.Text = "End";
            labelEndAddress.TextAlign = ContentAlignment.MiddleRight;
            // 
            // label2
            // 
            label2.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            label2.Location = new Point(466, 22);
            label2.Margin = new Padding(4, 0, 4, 0);
            label2.Name = "label2";
            label2.Size = new Size(96, 15);
            label2.TabIndex = 73;
            label2.Text = "Interval (x100ms)";
            label2.TextAlign = ContentAlignment.TopCenter;
            // 
            // IpAddressStart
            // 
            IpAddressStart.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            IpAddressStart.Location = new Point(149, 22);
            IpAddressStart.Margin = new Padding(4, 6, 4, 6);
            IpAddressStart.Name = "IpAddressStart";
            IpAddressStart.Size = new Size(90, 31);
            IpAddressStart.TabIndex = 65;
            IpAddressStart.Text = "192.168.0.150";
            IpAddressStart.TextAlign = HorizontalAlignment.Right;
            // 
            // IpAddressEnd
            // 
            IpAddressEnd.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            IpAddressEnd.Location = new Point(149, 56);
            IpAddressEnd.Margin = new Padding(4, 6, 4, 6);
            IpAddressEnd.Name = "IpAddressEnd";
            IpAddressEnd.Size = new Size(90, 31);
            IpAddressEnd.TabIndex = 65;
            IpAddressEnd.Text = "192.168.0.152";
            IpAddressEnd.TextAlign = HorizontalAlignment.Right;
            // 
            // numericUpDownInverval
            // 
            numericUpDownInverval.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            numericUpDownInverval.Location = new Point(618, 22);
            numericUpDownInverval.Maximum = new decimal(new int[] { BufferCapacity, 0, 0, 0 });
            numericUpDownInverval.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
            numericUpDownInverval.Name = "numericUpDownInverval";
            numericUpDownInverval.Size = new Size(60, 31);
            numericUpDownInverval.TabIndex = 72;
            numericUpDownInverval.TextAlign = HorizontalAlignment.Right;
            numericUpDownInverval.Value = new decimal(new int[] { 10, 0, 0, 0 });
            // 
            // groupBoxPortTest
            // 
            groupBoxPortTest.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            groupBoxPortTest.Controls.Add(buttonPortOpenTestStop);
            groupBoxPortTest.Controls.Add(numericUpDownPortNumberEnd);
            groupBoxPortTest.Controls.Add(label1);
            groupBoxPortTest.Controls.Add(buttonPortOpenTest);
            groupBoxPortTest.Controls.Add(numericUpDownPortNumberStart);
            groupBoxPortTest.Location = new Point(13, 140);
            groupBoxPortTest.Name = "groupBoxPortTest";
            groupBoxPortTest.Size = new Size(1144, 65);
            groupBoxPortTest.TabIndex = 74;
            groupBoxPortTest.TabStop = false;
            groupBoxPortTest.Text = "Port Test";
            // 
            // label1
            // 
            label1.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            label1.Location = new Point(30, 19);
            label1.Margin = new Padding(4, 0, 4, 0);
            label1.Name = "label1";
            label1.Size = new Size(62, 15);
            label1.TabIndex = 64;
            label1.Text = "Port";
            // 
            // statusStripNettools
            // 
            statusStripNettools.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            statusStripNettools.ImageScalingSize = new Size(24, 24);
            statusStripNettools.Items.AddRange(new ToolStripItem[] { toolStripStatusLabelNettools });
            statusStripNettools.Location = new Point(0, 635);
            statusStripNettools.Name = "statusStripNettools";
            statusStripNettools.Padding = new Padding(1, 0, 16, 0);
            statusStripNettools.Size = new Size(1166, 32);
            statusStripNettools.SizingGrip = false;
            statusStripNettools.TabIndex = 76;
            statusStripNettools.Text = "statusStripNettools";
            // 
            // toolStripStatusLabelNettools
            // 
            toolStripStatusLabelNettools.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            toolStripStatusLabelNettools.Name = "toolStripStatusLabelNettools";
            toolStripStatusLabelNettools.Size = new Size(60, 25);
            toolStripStatusLabelNettools.Text = "Ready";
            // 
            // dataGridViewPing
            // 
            dataGridViewPing.AllowUserToAddRows = false;
            dataGridViewPing.AllowUserToDeleteRows = false;
            dataGridViewPing.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            dataGridViewPing.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            dataGridViewPing.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            dataGridViewPing.ColumnHeadersHeight = 34;
            dataGridViewPing.Location = new Point(13, 237);
            dataGridViewPing.Name = "dataGridViewPing";
            dataGridViewPing.ReadOnly = true;
            dataGridViewPing.RowHeadersVisible = false;
            dataGridViewPing.RowHeadersWidth = 62;
            dataGridViewPing.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            dataGridViewPing.Size = new Size(1144, 395);
            dataGridViewPing.TabIndex = 69;
            // 
            // tabPageTools
            // 
            tabPageTools.Controls.Add(splitContainerToolsTab);
            tabPageTools.Location = new Point(6, 51);
            tabPageTools.Name = "tabPageTools";
            tabPageTools.Size = new Size(1749, 1001);
            tabPageTools.TabIndex = 8;
            tabPageTools.Text = "Tools";
            tabPageTools.UseVisualStyleBackColor = true;
            // 
            // splitContainerToolsTab
            // 
            splitContainerToolsTab.Dock = DockStyle.Fill;
            splitContainerToolsTab.Location = new Point(0, 0);
            splitContainerToolsTab.Name = "splitContainerToolsTab";
            // 
            // splitContainerToolsTab.Panel1
            // 
            splitContainerToolsTab.Panel1.Controls.Add(ObjectListViewTools);
            splitContainerToolsTab.Size = new Size(1749, 1010);
            splitContainerToolsTab.SplitterDistance = 1047;
            splitContainerToolsTab.TabIndex = 0;
            // 
            // ObjectListViewTools
            // 
            ObjectListViewTools.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            ObjectListViewTools.CellEditUseWholeCell = false;
            ObjectListViewTools.Cursor = Cursors.Default;
            ObjectListViewTools.FullRowSelect = true;
            ObjectListViewTools.HideSelection = false;
            ObjectListViewTools.Location = new Point(8, 13);
            ObjectListViewTools.Name = "ObjectListViewTools";
            ObjectListViewTools.Size = new Size(1015, 989);
            ObjectListViewTools.TabIndex = 0;
            ObjectListViewTools.UseCompatibleStateImageBehavior = false;
            ObjectListViewTools.View = View.Details;
            // 
            // tabOption
            // 
            tabOption.Controls.Add(groupBoxVersion);
            tabOption.Controls.Add(groupBoxLicense);
            tabOption.Controls.Add(groupBoxProjectAndFolder);
            tabOption.Controls.Add(groupBoxLanguage);
            tabOption.Controls.Add(groupBox2);
            tabOption.Controls.Add(groupBox1);
            tabOption.Location = new Point(6, 51);
            tabOption.Name = "tabOption";
            tabOption.Size = new Size(1749, 1001);
            tabOption.TabIndex = 7;
            tabOption.Text = "Option";
            tabOption.UseVisualStyleBackColor = true;
            // 
            // groupBoxVersion
            // 
            groupBoxVersion.Controls.Add(textBoxVersionInfomation);
            groupBoxVersion.ForeColor = Color.DimGray;
            groupBoxVersion.Location = new Point(ProjectScanMinIntervalMs, 503);
            groupBoxVersion.Name = "groupBoxVersion";
            groupBoxVersion.Size = new Size(612, 75);
            groupBoxVersion.TabIndex = 6;
            groupBoxVersion.TabStop = false;
            groupBoxVersion.Text = "Version Infomation";
            // 
            // textBoxVersionInfomation
            // 
            textBoxVersionInfomation.ForeColor = Color.DimGray;
            textBoxVersionInfomation.Location = new Point(6, 22);
            textBoxVersionInfomation.Name = "textBoxVersionInfomation";
            textBoxVersionInfomation.ReadOnly = true;
            textBoxVersionInfomation.Size = new Size(581, 31);
            textBoxVersionInfomation.TabIndex = 52;
            textBoxVersionInfomation.Text = "Versiton : ";
            // 
            // groupBoxLicense
            // 
            groupBoxLicense.Controls.Add(buttonShowLicenseDialog);
            groupBoxLicense.ForeColor = Color.DimGray;
            groupBoxLicense.Location = new Point(ProjectScanMinIntervalMs, 416);
            groupBoxLicense.Name = "groupBoxLicense";
            groupBoxLicense.Size = new Size(612, 69);
            groupBoxLicense.TabIndex = 5;
            groupBoxLicense.TabStop = false;
            groupBoxLicense.Text = "License";
            // 
            // buttonShowLicenseDialog
            // 
            buttonShowLicenseDialog.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            buttonShowLicenseDialog.Location = new Point(15, 22);
            buttonShowLicenseDialog.Name = "buttonShowLicenseDialog";
            buttonShowLicenseDialog.Size = new Size(122, 24);
            buttonShowLicenseDialog.TabIndex = 2;
            buttonShowLicenseDialog.Text = "License...";
            buttonShowLicenseDialog.UseVisualStyleBackColor = true;
            buttonShowLicenseDialog.Click += buttonShowLicenseDialog_Click;
            // 
            // groupBoxProjectAndFolder
            // 
            groupBoxProjectAndFolder.Controls.Add(dataGridViewProject);
            groupBoxProjectAndFolder.ForeColor = Color.DimGray;
            groupBoxProjectAndFolder.Location = new Point(ProjectScanMinIntervalMs, 119);
            groupBoxProjectAndFolder.Name = "groupBoxProjectAndFolder";
            groupBoxProjectAndFolder.Size = new Size(612, 215);
            groupBoxProjectAndFolder.TabIndex = 4;
            groupBoxProjectAndFolder.TabStop = false;
            groupBoxProjectAndFolder.Text = "Project and Folder";
            // 
            // dataGridViewProject
            // 
            dataGridViewProject.AllowUserToAddRows = false;
            dataGridViewProject.AllowUserToDeleteRows = false;
            dataGridViewProject.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            dataGridViewProject.BackgroundColor = SystemColors.ControlLight;
            dataGridViewProject.BorderStyle = BorderStyle.Fixed3D;
            dataGridViewProject.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
            dataGridViewProject.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            dataGridViewProject.Columns.AddRange(new DataGridViewColumn[] { ProjectName, Folder, PLCType, Scan, Description });
            dataGridViewProject.Location = new Point(15, 22);
            dataGridViewProject.Name = "dataGridViewProject";
            dataGridViewProject.RowHeadersWidth = 62;
            dataGridViewProject.RowTemplate.Height = 23;
            dataGridViewProject.Size = new Size(581, 185);
            dataGridViewProject.TabIndex = 54;
            dataGridViewProject.CellClick += dataGridViewProject_CellClick;
            dataGridViewProject.CellMouseDown += dataGridViewProject_CellMouseDown;
            dataGridViewProject.CellValidated += dataGridViewProject_CellValidated;
            dataGridViewProject.CellValidating += dataGridViewProject_CellValidating;
            dataGridViewProject.SelectionChanged += dataGridViewProject_SelectionChanged;
            dataGridViewProject.UserDeletedRow += dataGridViewProject_UserDeletedRow;
            // 
            // ProjectName
            // 
            ProjectName.HeaderText = "Project Name";
            ProjectName.MinimumWidth = 8;
            ProjectName.Name = "ProjectName";
            ProjectName.Width = 154;
            // 
            // Folder
            // 
            Folder.HeaderText = "Folder";
            Folder.MinimumWidth = 8;
            Folder.Name = "Folder";
            Folder.Width = 98;
            // 
            // PLCType
            // 
            PLCType.HeaderText = "PLC Type";
            PLCType.MinimumWidth = 8;
            PLCType.Name = "PLCType";
            PLCType.Width = 88;
            // 
            // Scan
            // 
            Scan.HeaderText = "Scan";
            Scan.MinimumWidth = 8;
            Scan.Name = "Scan";
            Scan.Width = 85;
            // 
            // Description
            // 
            Description.HeaderText = "Description";
            Description.MinimumWidth = 8;
            Description.Name = "Description";
            Description.Width = 138;
            // 
            // groupBoxLanguage
            // 
            groupBoxLanguage.Controls.Add(comboBoxLanguage);
            groupBoxLanguage.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            groupBoxLanguage.ForeColor = Color.DimGray;
            groupBoxLanguage.Location = new Point(432, 17);
            groupBoxLanguage.Name = "groupBoxLanguage";
            groupBoxLanguage.Size = new Size(200, 84);
            groupBoxLanguage.TabIndex = 3;
            groupBoxLanguage.TabStop = false;
            groupBoxLanguage.Text = "Language";
            // 
            // comboBoxLanguage
            // 
            comboBoxLanguage.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBoxLanguage.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            comboBoxLanguage.FormattingEnabled = true;
            comboBoxLanguage.Items.AddRange(new object[] { "Kor", "Eng" });
            comboBoxLanguage.Location = new Point(18, 33);
            comboBoxLanguage.Name = "comboBoxLanguage";
            comboBoxLanguage.Size = new Size(164, 33);
            comboBoxLanguage.TabIndex = 6;
            comboBoxLanguage.SelectedIndexChanged += comboBoxLanguage_SelectedIndexChanged;
            // 
            // groupBox2
            // 
            groupBox2.Controls.Add(label14);
            groupBox2.Controls.Add(numericUpDownRemoveDayBefore);
            groupBox2.Controls.Add(checkBoxRemoveOldData);
            groupBox2.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            groupBox2.ForeColor = Color.Gray;
            groupBox2.Location = new Point(ProjectScanMinIntervalMs, 340);
            groupBox2.Name = "groupBox2";
            groupBox2.Size = new Size(612, 61);
            groupBox2.TabIndex = 2;
            groupBox2.TabStop = false;
            groupBox2.Text = "Remove Old Data";
            // 
            // label14
            // 
            label14.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            label14.Location = new Point(392, 23);
            label14.Margin = new Padding(0);
            label14.Name = "label14";
            label14.Size = new Size(49, 26);
            label14.TabIndex = 3;
            label14.Text = "Days";
            // 
            // numericUpDownRemoveDayBefore
            // 
            numericUpDownRemoveDayBefore.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            numericUpDownRemoveDayBefore.Location = new Point(313, 21);
            numericUpDownRemoveDayBefore.Maximum = new decimal(new int[] { 365, 0, 0, 0 });
            numericUpDownRemoveDayBefore.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            numericUpDownRemoveDayBefore.Name = "numericUpDownRemoveDayBefore";
            numericUpDownRemoveDayBefore.Size = new Size(73, 31);
            numericUpDownRemoveDayBefore.TabIndex = 2;
            numericUpDownRemoveDayBefore.TextAlign = HorizontalAlignment.Right;
            numericUpDownRemoveDayBefore.Value = new decimal(new int[] { 5, 0, 0, 0 });
            // 
            // checkBoxRemoveOldData
            // 
            checkBoxRemoveOldData.AutoSize = true;
            checkBoxRemoveOldData.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            checkBoxRemoveOldData.Location = new Point(6, 25);
            checkBoxRemoveOldData.Name = "checkBoxRemoveOldData";
            checkBoxRemoveOldData.Size = new Size(392, 29);
            checkBoxRemoveOldData.TabIndex = 1;
            checkBoxRemoveOldData.Text = "Old data is deleted when the program starts.";
            checkBoxRemoveOldData.UseVisualStyleBackColor = true;
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(radioButtonThemeDark);
            groupBox1.Controls.Add(radioButtonThemeLight);
            groupBox1.Controls.Add(checkBoxApplyThemeOnRestart);
            groupBox1.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            groupBox1.ForeColor = Color.DimGray;
            groupBox1.Location = new Point(ProjectScanMinIntervalMs, 17);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new Size(406, 84);
            groupBox1.TabIndex = 2;
            groupBox1.TabStop = false;
            groupBox1.Text = "Theme";
            // 
            // radioButtonThemeDark
            // 
            radioButtonThemeDark.AutoSize = true;
            radioButtonThemeDark.Location = new Point(17, 27);
            radioButtonThemeDark.Name = "radioButtonThemeDark";
            radioButtonThemeDark.Size = new Size(74, 29);
            radioButtonThemeDark.TabIndex = 0;
            radioButtonThemeDark.TabStop = true;
            radioButtonThemeDark.Text = "Dark";
            radioButtonThemeDark.UseVisualStyleBackColor = true;
            // 
            // radioButtonThemeLight
            // 
            radioButtonThemeLight.AutoSize = true;
            radioButtonThemeLight.Checked = true;
            radioButtonThemeLight.Location = new Point(87, 27);
            radioButtonThemeLight.Name = "radioButtonThemeLight";
            radioButtonThemeLight.Size = new Size(76, 29);
            radioButtonThemeLight.TabIndex = 0;
            radioButtonThemeLight.TabStop = true;
            radioButtonThemeLight.Text = "Light";
            radioButtonThemeLight.UseVisualStyleBackColor = true;
            // 
            // checkBoxApplyThemeOnRestart
            // 
            checkBoxApplyThemeOnRestart.AutoSize = true;
            checkBoxApplyThemeOnRestart.Location = new Point(170, 29);
            checkBoxApplyThemeOnRestart.Name = "checkBoxApplyThemeOnRestart";
            checkBoxApplyThemeOnRestart.Size = new Size(236, 29);
            checkBoxApplyThemeOnRestart.TabIndex = 1;
            checkBoxApplyThemeOnRestart.Text = "Apply theme after restart";
            checkBoxApplyThemeOnRestart.UseVisualStyleBackColor = true;
            checkBoxApplyThemeOnRestart.CheckedChanged += CheckBoxApplyThemeOnRestart_CheckedChanged;
            // 
            // tabLog
            // 
            tabLog.Location = new Point(6, 51);
            tabLog.Name = "tabLog";
            tabLog.Padding = new Padding(3);
            tabLog.Size = new Size(1749, 1001);
            tabLog.TabIndex = 3;
            tabLog.Text = "Log";
            tabLog.UseVisualStyleBackColor = true;
            // 
            // LampConnectionStatus
            // 
            LampConnectionStatus.Anchor = AnchorStyles.Right;
            LampConnectionStatus.Blink = false;
            LampConnectionStatus.BlinkInterval = 500;
            LampConnectionStatus.BorderColor = Color.DimGray;
            LampConnectionStatus.ColorError = Color.Firebrick;
            LampConnectionStatus.ColorOff = Color.DarkGray;
            LampConnectionStatus.ColorOn = Color.LimeGreen;
            LampConnectionStatus.ColorUnknown = Color.Silver;
            LampConnectionStatus.ColorWarning = Color.Gold;
            LampConnectionStatus.Location = new Point(1138, 8);
            LampConnectionStatus.Margin = new Padding(3, 3, 6, 3);
            LampConnectionStatus.Name = "LampConnectionStatus";
            LampConnectionStatus.Size = new Size(16, 17);
            LampConnectionStatus.State = CircleLamp.LampState.Unknown;
            LampConnectionStatus.TabIndex = 4;
            LampConnectionStatus.TabStop = false;
            LampConnectionStatus.Text = "roundStatusLamp1";
            // 
            // FormMain
            // 
            AutoScaleDimensions = new SizeF(10F, 25F);
            AutoScaleMode = AutoScaleMode.None;
            ClientSize = new Size(1174, 705);
            Controls.Add(tabConPLC);
            Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "FormMain";
            Text = "SydeFen - vendor.example";
            FormClosing += FormMain_FormClosing;
            Load += FormMain_Load;
            ((System.ComponentModel.ISupportInitialize)numericUpDownPortNumberEnd).EndInit();
            ((System.ComponentModel.ISupportInitialize)numericUpDownPortNumberStart).EndInit();
            tabConPLC.ResumeLayout(false);
            TabOnline.ResumeLayout(false);
            TabOnline.PerformLayout();
            panel1.ResumeLayout(false);
            TabHistory.ResumeLayout(false);
            TabHistory.PerformLayout();
            panelHistoryHost.ResumeLayout(false);
            panelHistoryHost.PerformLayout();
            statusStripHistory.ResumeLayout(false);
            statusStripHistory.PerformLayout();
            panelHistoryTopBar.ResumeLayout(false);
            panelHistoryTopBar.PerformLayout();
            flowLayoutPanelHistory.ResumeLayout(false);
            flowLayoutPanelHistory.PerformLayout();
            tabNetTool.ResumeLayout(false);
            tabNetTool.PerformLayout();
            groupBoxPing.ResumeLayout(false);
            groupBoxPing.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numericUpDownInverval).EndInit();
            groupBoxPortTest.ResumeLayout(false);
            statusStripNettools.ResumeLayout(false);
            statusStripNettools.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dataGridViewPing).EndInit();
            tabPageTools.ResumeLayout(false);
            splitContainerToolsTab.Panel1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)splitContainerToolsTab).EndInit();
            splitContainerToolsTab.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)ObjectListViewTools).EndInit();
            tabOption.ResumeLayout(false);
            groupBoxVersion.ResumeLayout(false);
            groupBoxVersion.PerformLayout();
            groupBoxLicense.ResumeLayout(false);
            groupBoxProjectAndFolder.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)dataGridViewProject).EndInit();
            groupBoxLanguage.ResumeLayout(false);
            groupBox2.ResumeLayout(false);
            groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)numericUpDownRemoveDayBefore).EndInit();
            groupBox1.ResumeLayout(false);
            groupBox1.PerformLayout();
            ResumeLayout(false);
        }
    }
}
