/*
 * Converts one analog signal value between three linked forms: a percent of span, a voltage or
 * current, and a raw PLC count. Each Calc handler reads the signal range
 * (numericUpDownV_mA_Min/Max) and the point range (numericUpDownMinPoints/MaxPoints), converts
 * from the field it is named for, and writes the other two. The two combo boxes only fill those
 * range spinners, so a preset must be picked, or the ranges typed, before Calc is pressed. Help
 * text comes from BuildHelpText in Korean or English, chosen by helpLanguage, which SetLanguage
 * changes.
 */
using System;
using System.Data;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace LibForms
{
    public partial class FormVolt_mA_pts : Form
    {
        /// <summary>
        /// Culture tag that picks the help language; BuildHelpText gives English only for an "en"
        /// prefix and Korean for anything else, including null or empty.
        /// </summary>
        private string helpLanguage = "ko-KR";

        public FormVolt_mA_pts()
        {
            InitializeComponent();
            // The help box is found by field name through reflection, so renaming textBoxHelp
            // silently leaves it blank; any exception here is swallowed so the form still opens.
            try
            {
                // ensure help text is built in current language
                var fi = this.GetType().GetField("textBoxHelp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                if (fi != null)
                {
                    var tb = fi.GetValue(this) as TextBox;
                    if (tb != null)
                    {
                        tb.Text = BuildHelpText(helpLanguage);
                    }
                }
            }
            catch { }
        }

        private void comboBoxPLC_SelectedIndexChanged(object sender, EventArgs e)
        {
            // These defaults stay in place when the selected text matches no preset below, so an
            // unknown entry gives 0 to 4000.
            int min = 0;
            int max = 4000;
            // Matching is by exact display text, so editing the combo box items requires editing
            // these literals to match.
            string selItem = comboBoxPLC.SelectedItem.ToString();
            if (selItem == "Melsec") { min = 0; max = 4000; }
            if (selItem == "Siemens") { min = 0; max = 27648; }
            if (selItem == "16,000") { min = 0; max = 16000; }
            if (selItem == "+-16,000") { min = -16000; max = 16000; }
            if (selItem == "12,000") { min = 0; max = 12000; }
            if (selItem == "32,767") { min = 0; max = 32767; }
            if (selItem == "65,535") { min = 0; max = 65535; }
            // The min spinner's range reaches negative values, which lets the "+-16,000" preset's
            // -16000 be assigned; a value outside a spinner's Minimum/Maximum makes the assignment
            // throw.
            numericUpDownMinPoints.Value = min;
            numericUpDownMaxPoints.Value = max;
        }

        private void comboBoxV_ma_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Unmatched selections keep 0 to 20.
            int min = 0;
            int max = 20;
            string selItem = comboBoxV_ma.SelectedItem.ToString();
            if (selItem == "0~20mA") { min = 0; max = 20; }
            if (selItem == "4-20mA") { min = 4; max = 20; }
            if (selItem == "0~10V") { min = 0; max = 10; }
            if (selItem == "0-5V") { min = 0; max = 5; }
            if (selItem == "1-5V") { min = 1; max = 5; }

            numericUpDownV_mA_Min.Value = min;
            numericUpDownV_mA_Max.Value = max;
        }

        /// <summary>
        /// Percent to signal to points. Example with 4-20mA and 0 to 4000 points, 50%: V = 0.5 * 16
        /// + 4 = 12.00, points = (12 - 4) / 16 * 4000 + 0 = 2000.
        /// </summary>
        private void buttonPercent_Click(object sender, EventArgs e)
        {
            decimal minV = numericUpDownV_mA_Min.Value;
            decimal maxV = numericUpDownV_mA_Max.Value;
            decimal pct = numericUpDownPercent.Value;

            // Protect against zero denominators
            if (maxV == minV)
            {
                // With a zero signal span, no ratio exists, so both outputs fall back to their
                // range minimums.
                numericUpDownV_mA.Value = minV;
                numericUpDownPoints.Value = numericUpDownMinPoints.Value;
                return;
            }

            // Volt/mA 계산: percent -> voltage: V = pct/100 * (max - min) + min
            decimal vv = Math.Round(pct / 100m * (maxV - minV) + minV, 2);
            numericUpDownV_mA.Value = vv;

            // points 계산: points = ((v - minV) / (maxV - minV)) * (MaxPoints - MinPoints) + MinPoints
            decimal pspan = numericUpDownMaxPoints.Value - numericUpDownMinPoints.Value;
            if (pspan == 0m)
            {
                numericUpDownPoints.Value = numericUpDownMinPoints.Value;
                return;
            }
            // Points are derived from the rounded vv rather than from pct, so the two-decimal
            // rounding of V carries into the count; the count is rounded to a whole number, and
            // halves go to even (2.5 becomes 2).
            decimal pts = Math.Round((vv - minV) / (maxV - minV) * pspan + numericUpDownMinPoints.Value, 0);
            numericUpDownPoints.Value = pts;
        }

        /// <summary>
        /// Points to signal to percent. Example with 0 to 4000 points and 4-20mA, 1000 points: p =
        /// 0.25, V = 0.25 * 16 + 4 = 8.00, percent = (8 - 4) / 16 * 100 = 25.00.
        /// </summary>
        private void buttonCalcFromPoints_Click(object sender, EventArgs e)
        {
            decimal minV = numericUpDownV_mA_Min.Value;
            decimal maxV = numericUpDownV_mA_Max.Value;
            decimal minP = numericUpDownMinPoints.Value;
            decimal maxP = numericUpDownMaxPoints.Value;

            decimal pspan = maxP - minP;
            if (pspan == 0m)
            {
                // avoid divide by zero: set volt to minV and percent to 0
                numericUpDownV_mA.Value = minV;
                numericUpDownPercent.Value = 0m;
                return;
            }

            // The point value is not clamped, so points outside the range give a fraction below 0
            // or above 1 and a signal outside Vmin..Vmax.
            decimal p = (numericUpDownPoints.Value - minP) / pspan;
            decimal v = Math.Round(p * (maxV - minV) + minV, 2);
            numericUpDownV_mA.Value = v;

            // The point span is already checked, but the signal span can still be zero; then V
            // equals minV and the percent is set to 0.
            if (maxV == minV)
            {
                numericUpDownPercent.Value = 0m;
            }
            else
            {
                // Percent comes from the rounded v, so it can differ slightly from the exact point
                // ratio.
                decimal pct = Math.Round((v - minV) / (maxV - minV) * 100m, 2);
                numericUpDownPercent.Value = pct;
            }
        }

        /// <summary>
        /// Signal to points and percent. Example with 4-20mA and 0 to 4000 points, 12 mA: p = 0.5,
        /// points = 2000, percent = 50.00.
        /// </summary>
        private void buttonCalcFromVolt_mA_Click(object sender, EventArgs e)
        {
            decimal minV = numericUpDownV_mA_Min.Value;
            decimal maxV = numericUpDownV_mA_Max.Value;
            if (maxV == minV)
            {
                // A zero signal span gives no ratio, so points go to their minimum and the percent
                // to 0.
                numericUpDownPoints.Value = numericUpDownMinPoints.Value;
                numericUpDownPercent.Value = 0m;
                return;
            }
            decimal v = numericUpDownV_mA.Value;
            decimal p = (v - minV) / (maxV - minV);
            // A zero point span needs no guard here, because it multiplies rather than divides and
            // simply yields MinPoints.
            decimal pts = p * (numericUpDownMaxPoints.Value - numericUpDownMinPoints.Value) + numericUpDownMinPoints.Value;
            numericUpDownPoints.Value = Math.Round(pts, 0);
            // Unlike the other handlers, the percent is taken from the unrounded ratio p.
            decimal pct = p * 100m;
            numericUpDownPercent.Value = Math.Round(pct, 2);
        }

        private void buttonHelp_Click(object sender, System.EventArgs e)
        {
            // Failures while showing help are swallowed so a click never ends in an unhandled
            // exception.
            try
            {
                ShowUsage();
            }
            catch { }
        }

        /// <summary>
        /// Shows the help text in a modal, resizable window with Copy and Close buttons. If
        /// building or showing that window throws, a plain message box with the same text is used
        /// instead.
        /// </summary>
        public void ShowUsage()
        {
            string help = BuildHelpText(helpLanguage);
            // Captions check for a "ko" prefix while BuildHelpText checks for "en", so a culture
            // with neither prefix gets Korean help text under English captions.
            bool isKorean = !string.IsNullOrEmpty(helpLanguage) && helpLanguage.StartsWith("ko", StringComparison.OrdinalIgnoreCase);
            try
            {
                // The using block disposes the dialog and its child controls once ShowDialog
                // returns.
                using (Form hf = new Form())
                {
                    hf.Text = isKorean ? "도움말" : "Help";
                    hf.StartPosition = FormStartPosition.CenterParent;
                    hf.ClientSize = new Size(760, 520);
                    // make resizable for helpful reading
                    hf.FormBorderStyle = FormBorderStyle.Sizable;
                    // WordWrap is off and both scroll bars are on, so the formula lines stay on
                    // one line each and can be scrolled sideways.
                    TextBox tb = new TextBox() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font("Consolas", 10F), WordWrap = false, Text = help };
                    Panel bottom = new Panel() { Dock = DockStyle.Bottom, Height = 40 };
                    Button copyBtn = new Button() { Text = isKorean ? "전체 복사" : "Copy All", Width = 100, Height = 26, Left = 10, Top = 7 };
                    Button closeBtn = new Button() { Text = isKorean ? "닫기" : "Close", Width = 100, Height = 26, Left = 120, Top = 7 };
                    copyBtn.Click += (s, e) => {
                        // Clipboard.SetText is tried first; if it throws, SetDataObject with copy
                        // set to true is tried, and only if both fail is an error box shown.
                        try { Clipboard.SetText(help); MessageBox.Show(hf, isKorean ? "도움말이 클립보드에 복사되었습니다." : "Help text copied to clipboard.", isKorean ? "복사됨" : "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information); }
                        catch { try { Clipboard.SetDataObject(help, true); MessageBox.Show(hf, isKorean ? "도움말이 클립보드에 복사되었습니다." : "Help text copied to clipboard.", isKorean ? "복사됨" : "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { MessageBox.Show(hf, isKorean ? "클립보드에 복사할 수 없습니다." : "Unable to copy to clipboard.", isKorean ? "오류" : "Error", MessageBoxButtons.OK, MessageBoxIcon.Error); } }
                    };
                    closeBtn.Click += (s, e) => { hf.Close(); };
                    bottom.Controls.Add(copyBtn);
                    bottom.Controls.Add(closeBtn);
                    // The Fill text box is added before the Bottom panel, so WinForms docks the
                    // panel first and the text box fills the space above it.
                    hf.Controls.Add(tb);
                    hf.Controls.Add(bottom);
                    // ShowDialog blocks until the window is closed, either by the Close button or
                    // by the window frame.
                    hf.ShowDialog();
                }
            }
            catch
            {
                try { MessageBox.Show(help, isKorean ? "도움말" : "Help", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { }
            }
        }

        /// <summary>
        /// Both branches give the same four linear formulas and rounding notes and differ only in
        /// the language of the surrounding prose.
        /// </summary>
        private string BuildHelpText(string lang = "ko-KR")
        {
            var sb = new System.Text.StringBuilder();
            if (!string.IsNullOrEmpty(lang) && lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Volt/mA <-> Points calculation principles:");
                sb.AppendLine();
                sb.AppendLine("1) Percent -> V:");
                sb.AppendLine("   V = (Percent / 100) * (Vmax - Vmin) + Vmin");
                sb.AppendLine();
                sb.AppendLine("2) Percent -> Points:");
                sb.AppendLine("   Points = ((V - Vmin) / (Vmax - Vmin)) * (MaxPoints - MinPoints) + MinPoints");
                sb.AppendLine();
                sb.AppendLine("3) Points -> V:");
                sb.AppendLine("   V = ((Points - MinPoints) / (MaxPoints - MinPoints)) * (Vmax - Vmin) + Vmin");
                sb.AppendLine();
                sb.AppendLine("4) V -> Percent:");
                sb.AppendLine("   Percent = ((V - Vmin) / (Vmax - Vmin)) * 100");
                sb.AppendLine();
                sb.AppendLine("Notes:");
                sb.AppendLine(" - Calculations assume Vmax != Vmin and MaxPoints != MinPoints.");
                sb.AppendLine(" - If denominator is zero, control sets safe default values.");
                sb.AppendLine(" - Rounding: V -> 2 decimal places, Percent -> 2 decimal places, Points -> integer rounding.");
                sb.AppendLine();
                sb.AppendLine("Example: For 4-20mA, Percent=50% -> V=12.00 mA. Points depend on PLC point range.");
                return sb.ToString();
            }
            else
            {
                sb.AppendLine("Volt/mA <-> Points 계산 원리:");
                sb.AppendLine();
                sb.AppendLine("1) Percent -> V:");
                sb.AppendLine("   V = (Percent / 100) * (Vmax - Vmin) + Vmin");
                sb.AppendLine();
                sb.AppendLine("2) Percent -> Points:");
                sb.AppendLine("   Points = ((V - Vmin) / (Vmax - Vmin)) * (MaxPoints - MinPoints) + MinPoints");
                sb.AppendLine();
                sb.AppendLine("3) Points -> V:");
                sb.AppendLine("   V = ((Points - MinPoints) / (MaxPoints - MinPoints)) * (Vmax - Vmin) + Vmin");
                sb.AppendLine();
                sb.AppendLine("4) V -> Percent:");
                sb.AppendLine("   Percent = ((V - Vmin) / (Vmax - Vmin)) * 100");
                sb.AppendLine();
                sb.AppendLine("주의:");
                sb.AppendLine(" - 모든 계산은 Vmax != Vmin, MaxPoints != MinPoints 인 경우에 정상 동작합니다.");
                sb.AppendLine(" - 분모가 0인 경우에는 최소값 또는 0으로 설정하여 안전하게 동작하도록 구현되어 있습니다.");
                sb.AppendLine(" - 소수 반올림 규칙: V는 소수 둘째자리까지, Percent 소수 둘째자리, Points는 정수 반올림 처리합니다.");
                sb.AppendLine();
                sb.AppendLine("예: 4-20mA 범위에서 Percent=50% -> V=12.00 mA, Points 계산 시 PLC 포인트 범위에 따라 값이 결정됩니다.");
                return sb.ToString();
            }
        }

        // SetLanguage: applies the given UI language to help
        public void SetLanguage(string culture)
        {
            try
            {
                // A null or empty culture leaves the current language unchanged.
                if (string.IsNullOrEmpty(culture)) return;
                // "ko" and "en" prefixes are stored as fixed tags; any other value is kept as
                // given, which BuildHelpText then renders in Korean.
                if (culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) helpLanguage = "ko-KR";
                else if (culture.StartsWith("en", StringComparison.OrdinalIgnoreCase)) helpLanguage = "en-US";
                else helpLanguage = culture;
                // refresh textBoxHelp content if present
                var fi = this.GetType().GetField("textBoxHelp", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                // Refreshes the embedded help box in the new language through the same reflection
                // lookup the constructor uses; the dialog from ShowUsage picks up the change the
                // next time it is opened.
                if (fi != null)
                {
                    var tb = fi.GetValue(this) as TextBox;
                    if (tb != null)
                    {
                        tb.Text = BuildHelpText(helpLanguage);
                    }
                }
            }
            catch { }
        }
    }
}
