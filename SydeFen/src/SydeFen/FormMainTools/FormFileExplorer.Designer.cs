namespace SydeFen.FormMainTools
{
partial class FormFileExplorer
{
    /// <summary>
    /// Required designer variable.
    /// </summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Clean up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Required method for Designer support - do not modify
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.fileExplorerControl1 =
            new System.Windows.Forms.Panel();
        this.SuspendLayout();
        // 
        // fileExplorerControl1
        // 
        this.fileExplorerControl1.Dock =
            System.Windows.Forms.DockStyle.Fill;
        this.fileExplorerControl1.Location =
            new System.Drawing.Point(0, 0);
        this.fileExplorerControl1.Margin =
            new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.fileExplorerControl1.Name =
            "fileExplorerControl1";
        this.fileExplorerControl1.Size =
            new System.Drawing.Size(800, 638);
        this.fileExplorerControl1.TabIndex = 0;
        // 
        // FormBackupBox
        // 
        this.AutoScaleDimensions =
            new System.Drawing.SizeF(7F, 17F);
        this.AutoScaleMode =
            System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize =
            new System.Drawing.Size(800, 638);
        this.Controls.Add(this.fileExplorerControl1);
        this.Font = new System.Drawing.Font(
            "Segoe UI",
            9F,
            System.Drawing.FontStyle.Regular,
            System.Drawing.GraphicsUnit.Point
        );
        this.Margin =
            new System.Windows.Forms.Padding(3, 4, 3, 4);
        this.Name =
            "FormBackupBox";
        this.Text =
            "FormBackupBox";
        this.ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.Panel fileExplorerControl1;
}
}
