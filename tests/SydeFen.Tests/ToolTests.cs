using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using LibraryExpressionCalculator;
using SydeFen.FormMainTools;
using Xunit;

namespace SydeFen.Tests
{
    [Collection("App")]
    public class ToolTests
    {
        /// <summary>
        /// EMF at 100 °C in microvolts, within ±1.
        /// </summary>
        [Theory]
        [InlineData(TcType.K, 4096)]
        [InlineData(TcType.J, 5269)]
        [InlineData(TcType.T, 4279)]
        public void ThermoEmfAt100CMatchesNist(TcType type, double microVolts)
        {
            Assert.InRange(Thermo.EMF(type, 100), microVolts - 1, microVolts + 1);
        }

        [Fact]
        public void ThermoRangeIsInclusiveAndOutsideThrows()
        {
            // The T range is inclusive at 400 °C; 400.1 is outside.
            Assert.True(Thermo.IsInRange(TcType.T, 400));
            Assert.False(Thermo.IsInRange(TcType.T, 400.1));
            Assert.InRange(Thermo.EMF(TcType.J, 1200), 69552, 69554);
            // Outside the J range, EMF throws rather than extrapolating.
            Assert.Throws<ArgumentOutOfRangeException>(() => Thermo.EMF(TcType.J, -211));
        }

        [Fact]
        public void ThermoCoupleFormListsTheTypesRange()
        {
            FormMainHost.OnUi(() =>
            {
                using (var f = new FormThermoCouple())
                {
                    var grid = LibraryTests.Field<System.Windows.Forms.DataGridView>(f, "dgvTable");
                    LibraryTests.Field<System.Windows.Forms.ComboBox>(f, "comboBoxType").SelectedItem = TcType.T;
                    Assert.Equal("-270", grid.Rows[0].Cells[0].Value);
                    Assert.Equal("400", grid.Rows[grid.Rows.Count - 1].Cells[0].Value);
                    // Rows run in 10 °C steps from -270, so row 37 is 100 °C: 4279 µV shown as
                    // 4.279 mV.
                    Assert.Equal("4.279", grid.Rows[37].Cells[1].Value);
                }
            });
        }

        [Theory]
        [InlineData("2*(3+4)^2", 98)]
        [InlineData("1+2*3-4/2", 5)]
        [InlineData("-2^2", -4)]
        [InlineData("2^3^2", 512)]
        [InlineData("-(1.5+0.5)*-3", 6)]
        public void ExpressionCalculatorFollowsPrecedence(string text, double expected)
        {
            Assert.Equal(expected, new ExpressionCalculator().Calculate(text), 9);
        }

        [Theory]
        [InlineData("")]
        [InlineData("2*(3+4")]
        [InlineData("2+*3")]
        [InlineData("1/0")]
        [InlineData("3 4")]
        public void ExpressionCalculatorRefusesMalformedInput(string text)
        {
            var ex = Record.Exception(() => new ExpressionCalculator().Calculate(text));
            Assert.NotNull(ex);
            Assert.False(string.IsNullOrEmpty(ex.Message));
        }

        [Fact]
        public void FileExplorerConvertsPngToIcoAndReportsMissingFile()
        {
            FormMainHost.OnUi(() =>
            {
                string dir = Path.Combine(Path.GetTempPath(), "ico" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                string png = Path.Combine(dir, "logo.png");
                using (var bmp = new Bitmap(40, 40))
                {
                    using (var g = Graphics.FromImage(bmp)) g.Clear(Color.Red);
                    bmp.Save(png, ImageFormat.Png);
                }
                using (var f = new FormFileExplorer())
                {
                    // Dialogs are closed as they appear and their texts returned. One text must
                    // name the missing file along with a 1.
                    var texts = UiHelpers.DismissingDialogs(() => f.ConvertFilesToIco(new[] { png, Path.Combine(dir, "missing.png") }));
                    Assert.Contains(texts, t => t.Contains("1") && t.Contains("missing.png"));
                }
                // The 40 px image is read back at 32 px; its centre pixel must still be red.
                using (var icon = new Icon(Path.Combine(dir, "logo.ico"), 32, 32))
                using (var bmp = icon.ToBitmap())
                    Assert.Equal(Color.Red.ToArgb(), bmp.GetPixel(16, 16).ToArgb());
                Directory.Delete(dir, true);
            });
        }
    }
}
