namespace TordeVel.dorvevel.CAHelper.WinClient {
    partial class FrmCa {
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FrmCa));
            this.SuspendLayout();
            // 
            // FrmCa
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(12F, 24F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 500);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "FrmCa";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "CA信息";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmCa_FormClosing);
            this.Load += new System.EventHandler(this.FrmCa_Load);
            this.SizeChanged += new System.EventHandler(this.FrmCa_SizeChanged);
            this.VisibleChanged += new System.EventHandler(this.FrmCa_VisibleChanged);
            this.Move += new System.EventHandler(this.FrmCa_Move);
            this.ResumeLayout(false);

        }

        #endregion
    }
}
