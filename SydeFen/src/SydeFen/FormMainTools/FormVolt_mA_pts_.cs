/*
 * Converts one analog signal reading among three linked forms: a volt or milliamp value, a raw PLC
 * point count, and a percent of span. The two combo boxes only fill the min/max spinners. Each of
 * the three Calc buttons reads its own input spinner and the current min/max spinners at click
 * time, then overwrites the other two outputs. The spinners are the only shared state apart from
 * helpLanguage, which decides the text that BuildHelpText builds for both the embedded help box
 * and the ShowUsage dialog; SetLanguage changes that field and rebuilds the embedded text.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace SydeFen.FormMainTools
{
    public partial class FormVolt_mA_pts : Form
    {
        /// <summary>
        /// InitializeComponent has to run first, because the help box is created there and the
        /// lookup below would otherwise find a null field.
        /// </summary>
        public FormVolt_mA_pts()
        {
            InitializeComponent();

            // Populate textBoxHelp using current language if available
            try
            {
                // The field is found by its name as a string, so renaming textBoxHelp in the
                // designer makes this block do nothing, silently, and any exception here is
                // swallowed, leaving the help box empty rather than failing form construction.
                var f = this.GetType().GetField("textBoxHelp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                if (f != null)
                {
                    var tb = f.GetValue(this) as TextBox;
                    if (tb != null)
                    {
                        tb.Text = BuildHelpText(helpLanguage);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Loads the PLC point range into the min/max point spinners. Names that match none of the
        /// cases keep the 0..4000 default. Each case is an exact string match, so a case's text
        /// must equal the combo's item text character for character. For example, "+-16,000" gives
        /// -16000..16000.
        /// </summary>
        private void comboBoxPLC_SelectedIndexChanged(object sender, EventArgs e)
        {
            int pntsMin = 0;
            int pntsMax = (int)4000;

            String strPLC = comboBoxPLC.SelectedItem.ToString();
            if (strPLC == "Melsec")
            {
                pntsMin = 0;
                pntsMax = 4000;
            }
            if (strPLC == "Siemens")
            {
                pntsMin = 0;
                pntsMax = 27648;
            }
            if (strPLC == "16,000")
            {
                pntsMin = 0;
                pntsMax = 16000;
            }
            if (strPLC == "+-16,000")
            {
                pntsMin = -16000;
                pntsMax = 16000;
            }
            if (strPLC == "12,000")
            {
                pntsMin = 0;
                pntsMax = 12000;
            }
            if (strPLC == "32,767")
            {
                pntsMin = 0;
                pntsMax = 32767;
            }
            if (strPLC == "65,535")
            {
                pntsMin = 0;
                pntsMax = 65535;
            }
            // The min spinner accepts -65535..65535, so the -16000 of the signed range fits. The
            // max spinner starts at 0, so only non-negative maxima can be written there.
            numericUpDownMinPoints.Value = (decimal)pntsMin;
            numericUpDownMaxPoints.Value = (decimal)pntsMax;
        }

        /// <summary>
        /// Loads the signal span into the min/max signal spinners. Items that match no case fall
        /// back to 0..20. For example, "1-5V" gives 1 and 5.
        /// </summary>
        private void comboBoxV_ma_SelectedIndexChanged(object sender, EventArgs e)
        {
            int mvMin = 0;
            int mvMax = 20;

            String str_mv = comboBoxV_ma.SelectedItem.ToString();
            if (str_mv == "0~20mA")
            {
                mvMin = 0;
                mvMax = 20;
            }
            if (str_mv == "4-20mA")
            {
                mvMin = 4;
                mvMax = 20;
            }
            if (str_mv == "0~10V")
            {
                mvMin = 0;
                mvMax = 10;
            }
            if (str_mv == "0-5V")
            {
                mvMin = 0;
                mvMax = 5;
            }
            if (str_mv == "1-5V")
            {
                mvMin = 1;
                mvMax = 5;
            }
            numericUpDownV_mA_Min.Value = (decimal)mvMin;
            numericUpDownV_mA_Max.Value = (decimal)mvMax;
        }

        /// <summary>
        /// Percent to signal to points. For example, with 4-20 mA, 0..4000 points and 50%, V = 0.5
        /// * 16 + 4 = 12.00 and points = (8 / 16) * 4000 + 0 = 2000. Percent values outside 0..100
        /// are not clamped, so they produce a V outside the span.
        /// </summary>
        private void buttonPercent_Click(object sender, EventArgs e)
        {
            // Read UI values
            decimal vMin = numericUpDownV_mA_Min.Value; // e.g. 4 (mA)
            decimal vMax = numericUpDownV_mA_Max.Value; // e.g. 20 (mA)
            decimal percent = numericUpDownPercent.Value; // 0 - 100

            // A zero signal span would divide by zero below, so V and points fall back to their
            // minimums and the percent spinner keeps what the user typed.
            if (vMax == vMin)
            {
                // avoid division by zero: simplified handling
                numericUpDownV_mA.Value = vMin;
                numericUpDownPoints.Value = numericUpDownMinPoints.Value;
                return;
            }

            // 1) Percent -> V
            // V = (Percent/100) * (Vmax - Vmin) + Vmin
            decimal V = Math.Round((percent / 100m) * (vMax - vMin) + vMin, 2);
            // Points are derived from this already rounded V, not from the percent itself. For
            // example, 33.33% on 4-20 gives 9.3328, which rounds to 9.33. Then (5.33 / 16) * 4000
            // = 1332.5, and banker's rounding makes that 1332.
            numericUpDownV_mA.Value = V;

            // 2) V -> Points
            // Points = ((V - Vmin) / (Vmax - Vmin)) * (MaxPoints - MinPoints) + MinPoints
            decimal pointsRange = numericUpDownMaxPoints.Value - numericUpDownMinPoints.Value;
            // V has already been written when this early return is taken, so only the points
            // output falls back.
            if (pointsRange == 0)
            {
                numericUpDownPoints.Value = numericUpDownMinPoints.Value;
                return;
            }
            decimal ptsCalc = ((V - vMin) / (vMax - vMin)) * pointsRange + numericUpDownMinPoints.Value;
            decimal ptsRounded = Math.Round(ptsCalc, 0); // 정수 반올림
            // Update control
            numericUpDownPoints.Value = ptsRounded;
        }

        /// <summary>
        /// Points to signal to percent. For example, 2000 points on 0..4000 with 4-20 mA gives a
        /// ratio of 0.5, so V = 12.00 and percent = 50.00.
        /// </summary>
        private void buttonCalcFromPoints_Click(object sender, EventArgs e)
        {
            // Read UI values
            decimal vMin = numericUpDownV_mA_Min.Value;
            decimal vMax = numericUpDownV_mA_Max.Value;
            decimal ptsMin = numericUpDownMinPoints.Value;
            decimal ptsMax = numericUpDownMaxPoints.Value;
            decimal ptsRange = ptsMax - ptsMin;

            // A zero point range leaves the typed points untouched and resets V to the signal
            // minimum and the percent to 0.
            if (ptsRange == 0)
            {
                numericUpDownV_mA.Value = vMin;
                numericUpDownPercent.Value = 0m;
                return;
            }

            // 1) Points -> Volt
            // V = ((Pts - MinPts) / (MaxPts - MinPts)) * (Vmax - Vmin) + Vmin
            decimal ptsRatio = (numericUpDownPoints.Value - ptsMin) / ptsRange;
            decimal V = Math.Round(ptsRatio * (vMax - vMin) + vMin, 2);
            // The percent below comes from this rounded V, so it is rounded twice: once at V and
            // again at the percent.
            numericUpDownV_mA.Value = V;

            // 2) Volt -> Percent
            // Percent = ((V - Vmin) / (Vmax - Vmin)) * 100
            if (vMax == vMin)
            {
                // With a zero signal span, V has already come out as vMin, so the percent is
                // forced to 0 instead of dividing by zero.
                numericUpDownPercent.Value = 0m;
            }
            else
            {
                decimal percentCalc = ((V - vMin) / (vMax - vMin)) * 100m;
                decimal percentRounded = Math.Round(percentCalc, 2);
                numericUpDownPercent.Value = percentRounded;
            }
        }

        /// <summary>
        /// Signal to points and percent. Both outputs come from one shared ratio. For example, 16
        /// mA on 4-20 with 0..27648 points gives a ratio of 0.75, so points = 20736 and percent =
        /// 75.00.
        /// </summary>
        private void buttonCalcFromVolt_mA_Click(object sender, EventArgs e)
        {
            // Read UI values
            decimal vMin = numericUpDownV_mA_Min.Value;
            decimal vMax = numericUpDownV_mA_Max.Value;

            // The typed V is left as is. Only the outputs fall back, to the minimum points and 0%.
            if (vMax == vMin)
            {
                numericUpDownPoints.Value = numericUpDownMinPoints.Value;
                numericUpDownPercent.Value = 0m;
                return;
            }

            decimal v = numericUpDownV_mA.Value;

            // 1) Volt -> Points
            // Ratio = (V - Vmin) / (Vmax - Vmin)
            decimal percentRaw = ((v - vMin) / (vMax - vMin)); // 0.0..1.0
            // The ratio is not clamped, so a V outside the span gives points beyond the configured
            // range.
            decimal pointsFromV = percentRaw * (numericUpDownMaxPoints.Value - numericUpDownMinPoints.Value) + numericUpDownMinPoints.Value;
            // Math.Round uses banker's rounding by default, so an exact .5 goes to the even
            // integer.
            numericUpDownPoints.Value = Math.Round(pointsFromV, 0);

            // 2) Volt -> Percent
            decimal percentCalc = percentRaw * 100m;
            numericUpDownPercent.Value = Math.Round(percentCalc, 2);
        }

        /// <summary>
        /// Any exception from showing the help is swallowed, so the click can have no visible
        /// effect.
        /// </summary>
        private void buttonHelp_Click(object sender, EventArgs e)
        {
            // Simple inline help
            try
            {
                // show help dialog
                ShowUsage();
            }
            catch { }
        }

        #region 
        /// <summary>
        /// 사용방법 보여주기 (대화상자)
        /// </summary>
        public void ShowUsage()
        {
            // The text and the captions are picked by different tests. BuildHelpText writes
            // English only for an "en" prefix, while the captions are Korean only for a "ko"
            // prefix. So for "fr-FR", for example, the body is Korean and the captions are
            // English.
            string help = BuildHelpText(helpLanguage);
            bool isKorean = !string.IsNullOrEmpty(helpLanguage) && helpLanguage.StartsWith("ko", StringComparison.OrdinalIgnoreCase);

            try
            {
                // ShowDialog blocks until the window closes, and the using block then disposes the
                // dialog together with the controls it owns.
                using (var dlg = new Form())
                {
                    dlg.Text = isKorean ? "도움말" : "Help";
                    dlg.StartPosition = FormStartPosition.CenterParent;
                    dlg.ClientSize = new System.Drawing.Size(760, 520);
                    dlg.FormBorderStyle = FormBorderStyle.Sizable;

                    // Word wrap is off and both scroll bars are on, so each formula line stays on
                    // one line. The embedded help box wraps instead.
                    var tb = new TextBox()
                    {
                        Multiline = true,
                        ReadOnly = true,
                        ScrollBars = ScrollBars.Both,
                        Dock = DockStyle.Fill,
                        Font = new Font("Segoe UI", 9),
                        WordWrap = false,
                        Text = help
                    };

                    var panel = new Panel() { Dock = DockStyle.Bottom, Height = 40 };
                    var btnCopy = new Button() { Text = isKorean ? "전체 복사" : "Copy All", Width = 100, Height = 26, Left = 10, Top = 7 };
                    var btnClose = new Button() { Text = isKorean ? "닫기" : "Close", Width = 100, Height = 26, Left = 120, Top = 7 };

                    btnCopy.Click += (s, e) =>
                    {
                        try
                        {
                            // SetText can throw when another process holds the clipboard. The
                            // fallback retries once with SetDataObject, whose true flag keeps the
                            // data after this application exits. A message box is shown on either
                            // success or failure.
                            Clipboard.SetText(help);
                            MessageBox.Show(dlg, isKorean ? "도움말이 클립보드에 복사되었습니다." : "Help text copied to clipboard.", isKorean ? "복사됨" : "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        }
                        catch
                        {
                            try
                            {
                                // fallback
                                Clipboard.SetDataObject(help, true);
                                MessageBox.Show(dlg, isKorean ? "도움말이 클립보드에 복사되었습니다." : "Help text copied to clipboard.", isKorean ? "복사됨" : "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                            catch
                            {
                                MessageBox.Show(dlg, isKorean ? "클립보드에 복사할 수 없습니다." : "Unable to copy to clipboard.", isKorean ? "오류" : "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            }
                        }
                    };

                    // The lambda captures dlg, which is still alive because the handler can only
                    // run while ShowDialog is active.
                    btnClose.Click += (s, e) => { dlg.Close(); };

                    panel.Controls.Add(btnCopy);
                    panel.Controls.Add(btnClose);

                    // The text box has to be added before the panel. WinForms lays out docked
                    // controls from the last one added, so the panel claims the bottom strip first
                    // and the text box fills the rest; with the order swapped, the text box would
                    // cover the buttons.
                    dlg.Controls.Add(tb);
                    dlg.Controls.Add(panel);

                    dlg.ShowDialog();
                }
            }
            catch
            {
                // ultra-fallback
                try
                {
                    // Used only when building or showing the dialog throws. It shows the same text
                    // in a plain message box, and a failure here is swallowed too.
                    MessageBox.Show(help, isKorean ? "도움말" : "Help", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch { }
            }
        }

        // Build help text (kept local to this form) — supports ko-KR and en-US
        private string BuildHelpText(string lang = "ko-KR")
        {
            // Only an "en" prefix, matched case-insensitively, selects English. Null, empty and
            // every other value get the Korean text. Both versions state the same rounding digits
            // that the Calc handlers pass to Math.Round.
            var sb = new System.Text.StringBuilder();

            if (!string.IsNullOrEmpty(lang) && lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                sb.AppendLine("Volt/mA <-> Points calculation principles:");
                sb.AppendLine("");
                sb.AppendLine("1) Percent -> V:");
                sb.AppendLine("   V = (Percent / 100) * (Vmax - Vmin) + Vmin");
                sb.AppendLine("");
                sb.AppendLine("2) Percent -> Points:");
                sb.AppendLine("   Points = ((V - Vmin) / (Vmax - Vmin)) * (MaxPoints - MinPoints) + MinPoints");
                sb.AppendLine("");
                sb.AppendLine("3) Points -> V:");
                sb.AppendLine("   V = ((Points - MinPoints) / (MaxPoints - MinPoints)) * (Vmax - Vmin) + Vmin");
                sb.AppendLine("");
                sb.AppendLine("4) V -> Percent:");
                sb.AppendLine("   Percent = ((V - Vmin) / (Vmax - Vmin)) * 100");
                sb.AppendLine("");
                sb.AppendLine("Notes:");
                sb.AppendLine(" - Calculations assume Vmax != Vmin and MaxPoints != MinPoints.");
                sb.AppendLine(" - If denominator is zero, control sets safe default values.");
                sb.AppendLine(" - Rounding: V -> 2 decimal places, Percent -> 2 decimal places, Points -> integer rounding.");
                sb.AppendLine("");
                sb.AppendLine("Example: For 4-20mA, Percent=50% -> V=12.00 mA. Points depend on PLC point range.");
                return sb.ToString();
            }
            else
            {
                // Korean guide
                sb.AppendLine("Volt/mA <-> Points 계산 원리:");
                sb.AppendLine("");
                sb.AppendLine("1) Percent -> V:");
                sb.AppendLine("   V = (Percent / 100) * (Vmax - Vmin) + Vmin");
                sb.AppendLine("");
                sb.AppendLine("2) Percent -> Points:");
                sb.AppendLine("   Points = ((V - Vmin) / (Vmax - Vmin)) * (MaxPoints - MinPoints) + MinPoints");
                sb.AppendLine("");
                sb.AppendLine("3) Points -> V:");
                sb.AppendLine("   V = ((Points - MinPoints) / (MaxPoints - MinPoints)) * (Vmax - Vmin) + Vmin");
                sb.AppendLine("");
                sb.AppendLine("4) V -> Percent:");
                sb.AppendLine("   Percent = ((V - Vmin) / (Vmax - Vmin)) * 100");
                sb.AppendLine("");
                sb.AppendLine("주의:");
                sb.AppendLine(" - 모든 계산은 Vmax != Vmin, MaxPoints != MinPoints 인 경우에 정상 동작합니다.");
                sb.AppendLine(" - 분모가 0인 경우에는 최소값 또는 0으로 설정하여 안전하게 동작하도록 구현되어 있습니다.");
                sb.AppendLine(" - 소수 반올림 규칙: V는 소수 둘째자리까지, Percent 소수 둘째자리, Points는 정수 반올림 처리합니다.");
                sb.AppendLine("");
                sb.AppendLine("예: 4-20mA 범위에서 Percent=50% -> V=12.00 mA, Points 계산 시 PLC 포인트 범위에 따라 값이 결정됩니다.");
                return sb.ToString();
            }
        }

        // Allow switching language from form and refreshing help text
        public void SetLanguage(string culture)
        {
            try
            {
                // A null or empty culture leaves the current language unchanged. A "ko" or "en"
                // prefix is stored in its normalized form, and any other value is stored as given,
                // which BuildHelpText then renders in Korean.
                if (string.IsNullOrEmpty(culture)) return;
                if (culture.StartsWith("ko", StringComparison.OrdinalIgnoreCase)) helpLanguage = "ko-KR";
                else if (culture.StartsWith("en", StringComparison.OrdinalIgnoreCase)) helpLanguage = "en-US";
                else helpLanguage = culture;

                // If a TextBox named textBoxHelp exists in this partial form, update its text
                var f = this.GetType().GetField("textBoxHelp", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // This uses the same by-name lookup as the constructor. Because exceptions are
                // swallowed, the new language can end up stored even when refreshing the box
                // fails; the dialog would still pick it up on its next opening.
                if (f != null)
                {
                    var tb = f.GetValue(this) as TextBox;
                    if (tb != null)
                    {
                        tb.Text = BuildHelpText(helpLanguage);
                    }
                }
            }
            catch { }
        }
    #endregion

    }
}
