namespace SOSDatabaseMigration
{
    partial class Form1
    {
        private System.ComponentModel.IContainer components = null;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.ddSOSDB = new System.Windows.Forms.ComboBox();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.textBakMdf = new System.Windows.Forms.TextBox();
            this.bBrowse = new System.Windows.Forms.Button();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.bMigrate = new System.Windows.Forms.Button();
            this.bgwSQLDataBases = new System.ComponentModel.BackgroundWorker();
            this.rtbOut = new System.Windows.Forms.RichTextBox();
            this.bgwMigrate = new System.ComponentModel.BackgroundWorker();
            this.LVersion = new System.Windows.Forms.Label();
            this.LDB = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // ddSOSDB
            // 
            this.ddSOSDB.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.ddSOSDB.Enabled = false;
            this.ddSOSDB.FormattingEnabled = true;
            this.ddSOSDB.Location = new System.Drawing.Point(12, 34);
            this.ddSOSDB.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.ddSOSDB.Name = "ddSOSDB";
            this.ddSOSDB.Size = new System.Drawing.Size(376, 23);
            this.ddSOSDB.TabIndex = 0;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(9, 11);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(231, 15);
            this.label1.TabIndex = 1;
            this.label1.Text = "Select SOS database to migrate to:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(9, 64);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(371, 15);
            this.label2.TabIndex = 2;
            this.label2.Text = "Enter a SOS backup or MDF file that you want to migrate:";
            // 
            // textBakMdf
            // 
            this.textBakMdf.Enabled = false;
            this.textBakMdf.Location = new System.Drawing.Point(12, 87);
            this.textBakMdf.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.textBakMdf.Name = "textBakMdf";
            this.textBakMdf.Size = new System.Drawing.Size(295, 21);
            this.textBakMdf.TabIndex = 3;
            // 
            // bBrowse
            // 
            this.bBrowse.Enabled = false;
            this.bBrowse.Location = new System.Drawing.Point(313, 87);
            this.bBrowse.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.bBrowse.Name = "bBrowse";
            this.bBrowse.Size = new System.Drawing.Size(75, 28);
            this.bBrowse.TabIndex = 4;
            this.bBrowse.Text = "Browse";
            this.bBrowse.UseVisualStyleBackColor = true;
            // 
            // progressBar1
            // 
            this.progressBar1.Location = new System.Drawing.Point(13, 119);
            this.progressBar1.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(375, 28);
            this.progressBar1.Style = System.Windows.Forms.ProgressBarStyle.Marquee;
            this.progressBar1.TabIndex = 5;
            // 
            // bMigrate
            // 
            this.bMigrate.Enabled = false;
            this.bMigrate.Location = new System.Drawing.Point(313, 155);
            this.bMigrate.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.bMigrate.Name = "bMigrate";
            this.bMigrate.Size = new System.Drawing.Size(75, 28);
            this.bMigrate.TabIndex = 6;
            this.bMigrate.Text = "Migrate";
            this.bMigrate.UseVisualStyleBackColor = true;
            // 
            // rtbOut
            // 
            this.rtbOut.Location = new System.Drawing.Point(13, 156);
            this.rtbOut.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.rtbOut.Name = "rtbOut";
            this.rtbOut.ReadOnly = true;
            this.rtbOut.Size = new System.Drawing.Size(294, 195);
            this.rtbOut.TabIndex = 7;
            this.rtbOut.Text = "";
            // 
            // LVersion
            // 
            this.LVersion.AutoSize = true;
            this.LVersion.Location = new System.Drawing.Point(282, 64);
            this.LVersion.Name = "LVersion";
            this.LVersion.Size = new System.Drawing.Size(0, 15);
            this.LVersion.TabIndex = 8;
            // 
            // LDB
            // 
            this.LDB.AutoSize = true;
            this.LDB.ForeColor = System.Drawing.Color.LimeGreen;
            this.LDB.Location = new System.Drawing.Point(178, 11);
            this.LDB.Name = "LDB";
            this.LDB.Size = new System.Drawing.Size(0, 15);
            this.LDB.TabIndex = 9;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(404, 364);
            this.Controls.Add(this.LDB);
            this.Controls.Add(this.LVersion);
            this.Controls.Add(this.rtbOut);
            this.Controls.Add(this.bMigrate);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.bBrowse);
            this.Controls.Add(this.textBakMdf);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ddSOSDB);
            this.Font = new System.Drawing.Font("Microsoft Sans Serif", 9F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 4, 3, 4);
            this.Name = "Form1";
            this.Text = "SOS DataBase Migration Tool";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.ComboBox ddSOSDB;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.TextBox textBakMdf;
        private System.Windows.Forms.Button bBrowse;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Button bMigrate;
        private System.ComponentModel.BackgroundWorker bgwSQLDataBases;
        private System.Windows.Forms.RichTextBox rtbOut;
        private System.ComponentModel.BackgroundWorker bgwMigrate;
        private System.Windows.Forms.Label LVersion;
        private System.Windows.Forms.Label LDB;
    }
}
