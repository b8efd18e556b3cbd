namespace SydeFen.FormMainTools
{
    partial class FormVolt_mA_pts
    {
        /// <summary>
        /// 필수 디자이너 변수입니다.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 사용 중인 모든 리소스를 정리합니다.
        /// </summary>
        /// <param name="disposing">관리되는 리소스를 삭제해야 하면 true이고, 그렇지 않으면 false입니다.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form 디자이너에서 생성한 코드

        /// <summary>
        /// 디자이너 지원에 필요한 메서드입니다. 
        /// 이 메서드의 내용을 코드 편집기로 수정하지 마세요.
        /// </summary>
        private void InitializeComponent()
        {
            
            this.comboBoxV_ma = new System.Windows.Forms.ComboBox();
            this.label2 = new System.Windows.Forms.Label();
            this.buttonCalcFromVolt_mA = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.numericUpDownV_mA = new System.Windows.Forms.NumericUpDown();
            this.label7 = new System.Windows.Forms.Label();
            this.label8 = new System.Windows.Forms.Label();
            this.numericUpDownV_mA_Min = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownV_mA_Max = new System.Windows.Forms.NumericUpDown();
            this.label9 = new System.Windows.Forms.Label();
            this.comboBoxPLC = new System.Windows.Forms.ComboBox();
            this.buttonCalcFromPoints = new System.Windows.Forms.Button();
            this.buttonPercent = new System.Windows.Forms.Button();
            this.label1 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.label5 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.numericUpDownMinPoints = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownMaxPoints = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownPoints = new System.Windows.Forms.NumericUpDown();
            this.numericUpDownPercent = new System.Windows.Forms.NumericUpDown();
            this.label10 = new System.Windows.Forms.Label();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.textBoxHelp = new System.Windows.Forms.TextBox();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownV_mA)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownV_mA_Min)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownV_mA_Max)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinPoints)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxPoints)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPoints)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPercent)).BeginInit();
            this.SuspendLayout();
            // 
            // comboBoxV_ma
            // 
            this.comboBoxV_ma.FormattingEnabled = true;
            this.comboBoxV_ma.Items.AddRange(new object[] {
            "4-20mA",
            "0~20mA",
            "0~10V",
            "0-5V",
            "1-5V"});
            this.comboBoxV_ma.Location = new System.Drawing.Point(71, 294);
            this.comboBoxV_ma.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.comboBoxV_ma.Name = "comboBoxV_ma";
            this.comboBoxV_ma.Size = new System.Drawing.Size(121, 25);
            this.comboBoxV_ma.TabIndex = 0;
            this.comboBoxV_ma.Text = "4-20mA";
            this.comboBoxV_ma.SelectedIndexChanged += new System.EventHandler(this.comboBoxV_ma_SelectedIndexChanged);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(24, 59);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(61, 19);
            this.label2.TabIndex = 3;
            this.label2.Text = "Volt, mA";
            // 
            // buttonCalcFromVolt_mA
            // 
            this.buttonCalcFromVolt_mA.Location = new System.Drawing.Point(117, 142);
            this.buttonCalcFromVolt_mA.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonCalcFromVolt_mA.Name = "buttonCalcFromVolt_mA";
            this.buttonCalcFromVolt_mA.Size = new System.Drawing.Size(75, 33);
            this.buttonCalcFromVolt_mA.TabIndex = 2;
            this.buttonCalcFromVolt_mA.Text = "Calc";
            this.buttonCalcFromVolt_mA.UseVisualStyleBackColor = true;
            this.buttonCalcFromVolt_mA.Click += new System.EventHandler(this.buttonCalcFromVolt_mA_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(678, 98);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(28, 19);
            this.label3.TabIndex = 3;
            this.label3.Text = "[%]";
            // 
            // numericUpDownV_mA
            // 
            this.numericUpDownV_mA.DecimalPlaces = 2;
            this.numericUpDownV_mA.Location = new System.Drawing.Point(72, 92);
            this.numericUpDownV_mA.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownV_mA.Maximum = new decimal(new int[] {
            -2036369057,
            1,
            0,
            0});
            this.numericUpDownV_mA.Minimum = new decimal(new int[] {
            -2036369057,
            1,
            0,
            -2147483648});
            this.numericUpDownV_mA.Name = "numericUpDownV_mA";
            this.numericUpDownV_mA.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownV_mA.TabIndex = 4;
            this.numericUpDownV_mA.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownV_mA.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(24, 206);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(32, 19);
            this.label7.TabIndex = 3;
            this.label7.Text = "min";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(24, 239);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(34, 19);
            this.label8.TabIndex = 3;
            this.label8.Text = "max";
            // 
            // numericUpDownV_mA_Min
            // 
            this.numericUpDownV_mA_Min.Location = new System.Drawing.Point(72, 200);
            this.numericUpDownV_mA_Min.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownV_mA_Min.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownV_mA_Min.Name = "numericUpDownV_mA_Min";
            this.numericUpDownV_mA_Min.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownV_mA_Min.TabIndex = 4;
            this.numericUpDownV_mA_Min.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownV_mA_Min.Value = new decimal(new int[] {
            4,
            0,
            0,
            0});
            // 
            // numericUpDownV_mA_Max
            // 
            this.numericUpDownV_mA_Max.Location = new System.Drawing.Point(72, 233);
            this.numericUpDownV_mA_Max.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownV_mA_Max.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownV_mA_Max.Name = "numericUpDownV_mA_Max";
            this.numericUpDownV_mA_Max.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownV_mA_Max.TabIndex = 4;
            this.numericUpDownV_mA_Max.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownV_mA_Max.Value = new decimal(new int[] {
            20,
            0,
            0,
            0});
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point(198, 98);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(68, 19);
            this.label9.TabIndex = 3;
            this.label9.Text = "[V or mA]";
            // 
            // comboBoxPLC
            // 
            this.comboBoxPLC.FormattingEnabled = true;
            this.comboBoxPLC.Items.AddRange(new object[] {
            "Siemens",
            "Melsec",
            "16,000",
            "+-16,000",
            "12,000",
            "32,767",
            "65,535"});
            this.comboBoxPLC.Location = new System.Drawing.Point(355, 294);
            this.comboBoxPLC.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.comboBoxPLC.Name = "comboBoxPLC";
            this.comboBoxPLC.Size = new System.Drawing.Size(121, 25);
            this.comboBoxPLC.TabIndex = 0;
            this.comboBoxPLC.Text = "Melsec";
            this.comboBoxPLC.SelectedIndexChanged += new System.EventHandler(this.comboBoxPLC_SelectedIndexChanged);
            // 
            // buttonCalcFromPoints
            // 
            this.buttonCalcFromPoints.Location = new System.Drawing.Point(401, 142);
            this.buttonCalcFromPoints.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonCalcFromPoints.Name = "buttonCalcFromPoints";
            this.buttonCalcFromPoints.Size = new System.Drawing.Size(75, 33);
            this.buttonCalcFromPoints.TabIndex = 2;
            this.buttonCalcFromPoints.Text = "Calc";
            this.buttonCalcFromPoints.UseVisualStyleBackColor = true;
            this.buttonCalcFromPoints.Click += new System.EventHandler(this.buttonCalcFromPoints_Click);
            // 
            // buttonPercent
            // 
            this.buttonPercent.Location = new System.Drawing.Point(631, 142);
            this.buttonPercent.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonPercent.Name = "buttonPercent";
            this.buttonPercent.Size = new System.Drawing.Size(75, 33);
            this.buttonPercent.TabIndex = 2;
            this.buttonPercent.Text = "Calc";
            this.buttonPercent.UseVisualStyleBackColor = true;
            this.buttonPercent.Click += new System.EventHandler(this.buttonPercent_Click);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(485, 98);
            this.label1.Name = "labelProgress";
            this.label1.Size = new System.Drawing.Size(54, 19);
            this.label1.TabIndex = 3;
            this.label1.Text = "[Points]";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(303, 206);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(32, 19);
            this.label4.TabIndex = 3;
            this.label4.Text = "min";
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(303, 239);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(34, 19);
            this.label5.TabIndex = 3;
            this.label5.Text = "max";
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(303, 300);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(33, 19);
            this.label6.TabIndex = 3;
            this.label6.Text = "PLC";
            // 
            // numericUpDownMinPoints
            // 
            this.numericUpDownMinPoints.Location = new System.Drawing.Point(356, 200);
            this.numericUpDownMinPoints.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownMinPoints.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownMinPoints.Minimum = new decimal(new int[] {
            65535,
            0,
            0,
            -2147483648});
            this.numericUpDownMinPoints.Name = "numericUpDownMinPoints";
            this.numericUpDownMinPoints.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownMinPoints.TabIndex = 4;
            this.numericUpDownMinPoints.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // numericUpDownMaxPoints
            // 
            this.numericUpDownMaxPoints.Location = new System.Drawing.Point(356, 233);
            this.numericUpDownMaxPoints.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownMaxPoints.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.numericUpDownMaxPoints.Name = "numericUpDownMaxPoints";
            this.numericUpDownMaxPoints.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownMaxPoints.TabIndex = 4;
            this.numericUpDownMaxPoints.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownMaxPoints.Value = new decimal(new int[] {
            4000,
            0,
            0,
            0});
            // 
            // numericUpDownPoints
            // 
            this.numericUpDownPoints.DecimalPlaces = 2;
            this.numericUpDownPoints.Location = new System.Drawing.Point(356, 92);
            this.numericUpDownPoints.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownPoints.Maximum = new decimal(new int[] {
            -2036369057,
            1,
            0,
            0});
            this.numericUpDownPoints.Minimum = new decimal(new int[] {
            -2036369057,
            1,
            0,
            -2147483648});
            this.numericUpDownPoints.Name = "numericUpDownPoints";
            this.numericUpDownPoints.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownPoints.TabIndex = 4;
            this.numericUpDownPoints.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownPoints.Value = new decimal(new int[] {
            4000,
            0,
            0,
            0});
            // 
            // numericUpDownPercent
            // 
            this.numericUpDownPercent.DecimalPlaces = 2;
            this.numericUpDownPercent.Location = new System.Drawing.Point(586, 92);
            this.numericUpDownPercent.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.numericUpDownPercent.Maximum = new decimal(new int[] {
            -2036369057,
            1,
            0,
            0});
            this.numericUpDownPercent.Minimum = new decimal(new int[] {
            -2036369057,
            1,
            0,
            -2147483648});
            this.numericUpDownPercent.Name = "numericUpDownPercent";
            this.numericUpDownPercent.Size = new System.Drawing.Size(120, 25);
            this.numericUpDownPercent.TabIndex = 4;
            this.numericUpDownPercent.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.numericUpDownPercent.Value = new decimal(new int[] {
            100,
            0,
            0,
            0});
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point(712, 98);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(28, 19);
            this.label10.TabIndex = 3;
            this.label10.Text = "[%]";
            // 
            // buttonHelp
            // 
            this.buttonHelp.Location = new System.Drawing.Point(12, 7);
            this.buttonHelp.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.Size = new System.Drawing.Size(23, 23);
            this.buttonHelp.TabIndex = 2;
            this.buttonHelp.Text = "?";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            //
            // textBoxHelp
            //
            this.textBoxHelp.Location = new System.Drawing.Point(24, 340);
            this.textBoxHelp.Multiline = true;
            this.textBoxHelp.ReadOnly = true;
            this.textBoxHelp.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.textBoxHelp.Size = new System.Drawing.Size(744, 260);
            this.textBoxHelp.Anchor = ((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right));
            this.textBoxHelp.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.textBoxHelp.WordWrap = true;
            this.textBoxHelp.Name = "textBoxHelp";
            this.textBoxHelp.TabIndex = 10;
            this.textBoxHelp.Text = "";
            // 
            // FormVolt_mA_pts
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 638);
            this.Controls.Add(this.numericUpDownPercent);
            this.Controls.Add(this.textBoxHelp);
            this.Controls.Add(this.numericUpDownV_mA);
            this.Controls.Add(this.numericUpDownPoints);
            this.Controls.Add(this.numericUpDownV_mA_Max);
            this.Controls.Add(this.numericUpDownMaxPoints);
            this.Controls.Add(this.numericUpDownV_mA_Min);
            this.Controls.Add(this.numericUpDownMinPoints);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label8);
            this.Controls.Add(this.label6);
            this.Controls.Add(this.label5);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label4);
            this.Controls.Add(this.label9);
            this.Controls.Add(this.label10);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.buttonCalcFromVolt_mA);
            this.Controls.Add(this.buttonPercent);
            this.Controls.Add(this.buttonCalcFromPoints);
            this.Controls.Add(this.comboBoxPLC);
            this.Controls.Add(this.comboBoxV_ma);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "FormVolt_mA_pts";
            this.Text = "Volt_mA_pts";
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownV_mA)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownV_mA_Min)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownV_mA_Max)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMinPoints)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownMaxPoints)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPoints)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDownPercent)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.ComboBox comboBoxV_ma;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button buttonCalcFromVolt_mA;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown numericUpDownV_mA;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.NumericUpDown numericUpDownV_mA_Min;
        private System.Windows.Forms.NumericUpDown numericUpDownV_mA_Max;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.ComboBox comboBoxPLC;
        private System.Windows.Forms.Button buttonCalcFromPoints;
        private System.Windows.Forms.Button buttonPercent;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.NumericUpDown numericUpDownMinPoints;
        private System.Windows.Forms.NumericUpDown numericUpDownMaxPoints;
        private System.Windows.Forms.NumericUpDown numericUpDownPoints;
        private System.Windows.Forms.NumericUpDown numericUpDownPercent;
        private System.Windows.Forms.Label label10;
        // Help UI
        private System.Windows.Forms.Button buttonHelp;
        private System.Windows.Forms.TextBox textBoxHelp;

        // Preferred help language: Korean by default
        private string helpLanguage = "ko-KR";
    }
}
