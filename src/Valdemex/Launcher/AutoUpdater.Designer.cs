namespace Valdemex.Launcher
{
    partial class AutoUpdater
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
            updateStatus = new System.Windows.Forms.Label();
            buttonClose = new System.Windows.Forms.Button();
            this.SuspendLayout();

            // updateStatus
            updateStatus.AutoSize = true;
            updateStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            updateStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            updateStatus.Location = new System.Drawing.Point(0, 0);
            updateStatus.Name = "updateStatus";
            updateStatus.Size = new System.Drawing.Size(147, 13);
            updateStatus.TabIndex = 1;
            updateStatus.Text = "Checking for launcher update";
            updateStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // buttonClose
            buttonClose.Location = new System.Drawing.Point(489, 24);
            buttonClose.Name = "buttonClose";
            buttonClose.Size = new System.Drawing.Size(75, 23);
            buttonClose.TabIndex = 0;
            buttonClose.Text = "Close";
            buttonClose.UseVisualStyleBackColor = true;
            buttonClose.Visible = false;
            buttonClose.KeyUp += new System.Windows.Forms.KeyEventHandler(buttonClose_KeyUp);
            buttonClose.MouseUp += new System.Windows.Forms.MouseEventHandler(buttonClose_MouseUp);

            // AutoUpdater
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(572, 53);
            this.ControlBox = false;
            this.Controls.Add(this.buttonClose);
            this.Controls.Add(this.updateStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.KeyPreview = true;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "AutoUpdater";
            this.ShowIcon = false;
            this.Text = "Launcher Auto Updater";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label updateStatus;
        private System.Windows.Forms.Button buttonClose;
        private wyDay.Controls.AutomaticUpdaterBackend auBackend;
    }
}
