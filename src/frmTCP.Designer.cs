namespace TCP___Dalnolix
{
    partial class frmTCP
    {
        /// <summary>
        /// Variable del diseñador necesaria.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpiar los recursos que se estén usando.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Código generado por el Diseñador de Windows Forms

        private void InitializeComponent()
        {
            this.lblIP = new System.Windows.Forms.Label();
            this.lstSolicitudes = new System.Windows.Forms.ListBox();
            this.SuspendLayout();
            // 
            // lblIP
            // 
            this.lblIP.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblIP.Name = "lblIP";
            this.lblIP.Size = new System.Drawing.Size(584, 23);
            this.lblIP.TabIndex = 0;
            // 
            // lstSolicitudes
            // 
            this.lstSolicitudes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstSolicitudes.Name = "lstSolicitudes";
            this.lstSolicitudes.TabIndex = 1;
            // 
            // frmTCP
            // 
            this.ClientSize = new System.Drawing.Size(584, 361);
            this.Controls.Add(this.lstSolicitudes);
            this.Controls.Add(this.lblIP);
            this.Name = "frmTCP";
            this.Text = "TCP - Dalnolix";
            this.Load += new System.EventHandler(this.frmTCP_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmTCP_FormClosing);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblIP;
        private System.Windows.Forms.ListBox lstSolicitudes;
    }
}
