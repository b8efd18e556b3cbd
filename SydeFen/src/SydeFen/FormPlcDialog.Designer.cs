using System.Drawing;
using System.Windows.Forms;
using PlcDeviceUserControl;

namespace SydeFen
{
    partial class FormPlcDialog
    {
        private System.ComponentModel.IContainer components = null;
        private Panel panelPlcHost;
        private MelsecDriverUC melsecDriverUC1;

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
            this.panelPlcHost = new Panel();
            this.melsecDriverUC1 = new MelsecDriverUC();
            this.panelPlcHost.SuspendLayout();
            this.SuspendLayout();

            // panelPlcHost
            this.panelPlcHost.BorderStyle = BorderStyle.FixedSingle;
            this.panelPlcHost.Controls.Add(this.melsecDriverUC1);
            this.panelPlcHost.Dock = DockStyle.Fill;
            this.panelPlcHost.Location = new Point(0, 0);
            this.panelPlcHost.Name = "panelPlcHost";
            this.panelPlcHost.Size = new Size(650, 300);
            this.panelPlcHost.TabIndex = 0;

            // melsecDriverUC1
            this.melsecDriverUC1.Dock = DockStyle.Fill;
            this.melsecDriverUC1.Location = new Point(0, 0);
            this.melsecDriverUC1.Name = "melsecDriverUC1";
            this.melsecDriverUC1.Size = new Size(648, 298);
            this.melsecDriverUC1.TabIndex = 0;

            // Form
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 17F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(650, 300);
            this.Controls.Add(this.panelPlcHost);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormPlcDialog";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "PLC";
            this.panelPlcHost.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
