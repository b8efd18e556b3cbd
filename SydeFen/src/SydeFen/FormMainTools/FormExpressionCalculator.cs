/*
 * Lets the user type an expression, evaluates it with an ExpressionCalculator instance and appends
 * each successful 'expression = result' line to a history box, reporting failures in a message
 * box. At construction, the saved language preference (or en-US if none is found) is applied
 * through SetLanguage, which reloads the form's and controls' resources for that culture.
 */
using System.Drawing;
using System.Windows.Forms;


namespace SydeFen.FormMainTools
{
    public class FormExpressionCalculator : Form
    {
        private System.Windows.Forms.TextBox textBoxExpression;
        private System.Windows.Forms.Button buttonCalc;
        private System.Windows.Forms.TextBox textBoxResult;
        private System.Windows.Forms.TextBox textBoxHistory;
        private System.Windows.Forms.Button buttonHelp;

        /// <summary>
        /// One calculator instance serves every click for the form's lifetime.
        /// </summary>
        private LibraryExpressionCalculator.ExpressionCalculator calc
            = new LibraryExpressionCalculator.ExpressionCalculator();

        private System.ComponentModel.IContainer components = null;

        public FormExpressionCalculator()
        {
            InitializeComponent();
            // initialize labels according to saved language preference or fallback to en-US
            try
            {
                // Any failure while loading options or applying the language is swallowed, which
                // leaves the texts set in InitializeComponent.
                var opts = SydeFen.Config.AppOptionsStore.LoadOrDefault(null);
                string preferred = opts?.Language ?? "en-US";
                SetLanguage(preferred);
            }
            catch { }
        }

        private void buttonCalc_Click(object sender, System.EventArgs e)
        {
            try
            {
                // 계산식 입력 후 계산 버튼 클릭
                textBoxResult.Text = calc.Calculate(textBoxExpression.Text).ToString();
                // History is appended only after Calculate returns; an exception skips both the
                // result and the history update, leaving the previous result shown.
                textBoxHistory.AppendText(
                    textBoxExpression.Text + " = " +
                    textBoxResult.Text + System.Environment.NewLine);
            }
            catch (System.Exception ex)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Calculation error: " + ex.Message, "Error",
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void buttonHelp_Click(object sender, System.EventArgs e)
        {
            calc.ShowUsage();
        }

        /// <summary>
        /// Switch UI translations at runtime using ResourceManager/ApplyResources.
        /// </summary>
        public void SetLanguage(string culture)
        {
            try
            {
                if (string.IsNullOrEmpty(culture)) culture = "en-US";
                var ci = new System.Globalization.CultureInfo(culture);
                // The UI culture is switched only while resources are read, then restored in
                // finally, so the thread's culture is unchanged afterwards.
                var previous = System.Threading.Thread.CurrentThread.CurrentUICulture;
                try
                {
                    System.Threading.Thread.CurrentThread.CurrentUICulture = ci;
                    var res = new System.ComponentModel.ComponentResourceManager(this.GetType());
                    // apply to form itself
                    try { res.ApplyResources(this, "$this"); } catch { }
                    // Only direct children are visited; each control's resources are looked up by
                    // its Name, and a failure for one control does not stop the rest.
                    foreach (Control ctrl in this.Controls)
                    {
                        try { res.ApplyResources(ctrl, ctrl.Name); } catch { }
                    }
                }
                finally
                {
                    try { System.Threading.Thread.CurrentThread.CurrentUICulture = previous; } catch { }
                }
            }
            catch { }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.textBoxExpression = new System.Windows.Forms.TextBox();
            this.buttonCalc = new System.Windows.Forms.Button();
            this.textBoxResult = new System.Windows.Forms.TextBox();
            this.textBoxHistory = new System.Windows.Forms.TextBox();
            this.buttonHelp = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // textBoxExpression
            // 
            this.textBoxExpression.BackColor = System.Drawing.SystemColors.Info;
            this.textBoxExpression.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.textBoxExpression.Dock = System.Windows.Forms.DockStyle.Top;
            this.textBoxExpression.Location = new System.Drawing.Point(0, 0);
            this.textBoxExpression.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.textBoxExpression.Multiline = true;
            this.textBoxExpression.Name = "textBoxExpression";
            this.textBoxExpression.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxExpression.Size = new System.Drawing.Size(800, 64);
            this.textBoxExpression.TabIndex = 1;
            // 
            // buttonCalc
            // 
            this.buttonCalc.Location = new System.Drawing.Point(0, 76);
            this.buttonCalc.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.buttonCalc.Name = "buttonCalc";
            this.buttonCalc.Size = new System.Drawing.Size(75, 33);
            this.buttonCalc.TabIndex = 2;
            this.buttonCalc.Text = "Calc";
            this.buttonCalc.UseVisualStyleBackColor = true;
            this.buttonCalc.Click += new System.EventHandler(this.buttonCalc_Click);
            // 
            // textBoxResult
            // 
            this.textBoxResult.BackColor = System.Drawing.SystemColors.ButtonFace;
            this.textBoxResult.Location = new System.Drawing.Point(131, 80);
            this.textBoxResult.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.textBoxResult.Name = "textBoxResult";
            this.textBoxResult.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxResult.Size = new System.Drawing.Size(657, 25);
            this.textBoxResult.TabIndex = 3;
            // 
            // textBoxHistory
            // 
            this.textBoxHistory.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.textBoxHistory.Location = new System.Drawing.Point(0, 138);
            this.textBoxHistory.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.textBoxHistory.Multiline = true;
            this.textBoxHistory.Name = "textBoxHistory";
            this.textBoxHistory.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.textBoxHistory.Size = new System.Drawing.Size(800, 500);
            this.textBoxHistory.TabIndex = 3;
            // 
            // buttonHelp
            // 
            this.buttonHelp.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.buttonHelp.Location = new System.Drawing.Point(84, 76);
            this.buttonHelp.Name = "buttonHelp";
            this.buttonHelp.Size = new System.Drawing.Size(33, 33);
            this.buttonHelp.TabIndex = 4;
            this.buttonHelp.Text = "?";
            this.buttonHelp.UseVisualStyleBackColor = true;
            this.buttonHelp.Click += new System.EventHandler(this.buttonHelp_Click);
            // 
            // FormExpressionCalculator
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 638);
            this.Controls.Add(this.buttonHelp);
            this.Controls.Add(this.textBoxHistory);
            this.Controls.Add(this.textBoxResult);
            this.Controls.Add(this.buttonCalc);
            this.Controls.Add(this.textBoxExpression);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "FormExpressionCalculator";
            this.Text = "FormExpressionCalculator";
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
