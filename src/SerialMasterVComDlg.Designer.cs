namespace Garvevex.Modbus
{
  partial class SerialMasterVComDlg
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
    /// Required method for Designer support.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      this.btnCancel = new System.Windows.Forms.Button();
      this.btnOk = new System.Windows.Forms.Button();
      this.lblDeviceID = new System.Windows.Forms.Label();
      this.textDeviceID = new System.Windows.Forms.TextBox();
      this.lblProtocol = new System.Windows.Forms.Label();
      this.cbProtocol = new System.Windows.Forms.ComboBox();
      this.lblSlaveTimeout = new System.Windows.Forms.Label();
      this.textSlaveTimeout = new System.Windows.Forms.TextBox();
      this.tt = new System.Windows.Forms.ToolTip(this.components);
      this.SuspendLayout();
      // 
      // btnCancel
      // 
      this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Location = new System.Drawing.Point(161, 113);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(75, 23);
      this.btnCancel.TabIndex = 4;
      this.btnCancel.Text = "Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      this.btnCancel.Click += new System.EventHandler(this.OnCancel);
      // 
      // btnOk
      // 
      this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btnOk.Location = new System.Drawing.Point(80, 113);
      this.btnOk.Name = "btnOk";
      this.btnOk.Size = new System.Drawing.Size(75, 23);
      this.btnOk.TabIndex = 3;
      this.btnOk.Text = "Ok";
      this.btnOk.UseVisualStyleBackColor = true;
      this.btnOk.Click += new System.EventHandler(this.OnOk);
      // 
      // lblDeviceID
      // 
      this.lblDeviceID.AutoSize = true;
      this.lblDeviceID.Location = new System.Drawing.Point(65, 23);
      this.lblDeviceID.Name = "lblDeviceID";
      this.lblDeviceID.Size = new System.Drawing.Size(58, 13);
      this.lblDeviceID.TabIndex = 29;
      this.lblDeviceID.Text = "Device ID:";
      // 
      // textDeviceID
      // 
      this.textDeviceID.Location = new System.Drawing.Point(129, 20);
      this.textDeviceID.Name = "textDeviceID";
      this.textDeviceID.Size = new System.Drawing.Size(71, 20);
      this.textDeviceID.TabIndex = 0;
      this.tt.SetToolTip(this.textDeviceID, "ID of target slave device.");
      // 
      // lblProtocol
      // 
      this.lblProtocol.AutoSize = true;
      this.lblProtocol.Location = new System.Drawing.Point(74, 49);
      this.lblProtocol.Name = "lblProtocol";
      this.lblProtocol.Size = new System.Drawing.Size(49, 13);
      this.lblProtocol.TabIndex = 58;
      this.lblProtocol.Text = "Protocol:";
      // 
      // cbProtocol
      // 
      this.cbProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbProtocol.FormattingEnabled = true;
      this.cbProtocol.Location = new System.Drawing.Point(129, 46);
      this.cbProtocol.Name = "cbProtocol";
      this.cbProtocol.Size = new System.Drawing.Size(71, 21);
      this.cbProtocol.TabIndex = 1;
      this.tt.SetToolTip(this.cbProtocol, "Protocol to use in communications with modbus slave. ");
      // 
      // lblSlaveTimeout
      // 
      this.lblSlaveTimeout.AutoSize = true;
      this.lblSlaveTimeout.Location = new System.Drawing.Point(27, 76);
      this.lblSlaveTimeout.Name = "lblSlaveTimeout";
      this.lblSlaveTimeout.Size = new System.Drawing.Size(96, 13);
      this.lblSlaveTimeout.TabIndex = 66;
      this.lblSlaveTimeout.Text = "Slave timeout (ms):";
      // 
      // textSlaveTimeout
      // 
      this.textSlaveTimeout.Location = new System.Drawing.Point(129, 73);
      this.textSlaveTimeout.Name = "textSlaveTimeout";
      this.textSlaveTimeout.Size = new System.Drawing.Size(71, 20);
      this.textSlaveTimeout.TabIndex = 2;
      this.tt.SetToolTip(this.textSlaveTimeout, "The number of milliseconds to wait for the slave to respond before timing out with an error. ");
      // 
      // SerialMasterVComDlg
      // 
      this.AcceptButton = this.btnOk;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.btnCancel;
      this.ClientSize = new System.Drawing.Size(248, 148);
      this.Controls.Add(this.lblSlaveTimeout);
      this.Controls.Add(this.textSlaveTimeout);
      this.Controls.Add(this.lblProtocol);
      this.Controls.Add(this.cbProtocol);
      this.Controls.Add(this.lblDeviceID);
      this.Controls.Add(this.textDeviceID);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.btnOk);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "SerialMasterVComDlg";
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
      this.Text = "Modbus Master Properties";
      this.Load += new System.EventHandler(this.OnFormLoad);
      this.ResumeLayout(false);
      this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.Button btnCancel;
    private System.Windows.Forms.Button btnOk;
    protected System.Windows.Forms.Label lblDeviceID;
    protected System.Windows.Forms.TextBox textDeviceID;
    protected System.Windows.Forms.Label lblProtocol;
    protected System.Windows.Forms.ComboBox cbProtocol;
    protected System.Windows.Forms.Label lblSlaveTimeout;
    protected System.Windows.Forms.TextBox textSlaveTimeout;
    private System.Windows.Forms.ToolTip tt;
  }
}
