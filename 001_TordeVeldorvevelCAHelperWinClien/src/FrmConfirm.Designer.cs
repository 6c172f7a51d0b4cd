namespace TordeVel.dorvevel.CAHelper.WinClient {
    partial class FrmConfirm {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            this.SuspendLayout();
            // 
            // FrmConfirm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(900, 600);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Name = "FrmConfirm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "确认";
            this.TopMost = true;
            this.TransparencyKey = System.Drawing.Color.Empty;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmConfirm_FormClosing);
            this.Load += new System.EventHandler(this.FrmConfirm_Load);
            this.SizeChanged += new System.EventHandler(this.FrmConfirm_SizeChanged);
            this.VisibleChanged += new System.EventHandler(this.FrmConfirm_VisibleChanged);
            this.Move += new System.EventHandler(this.FrmConfirm_Move);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
