namespace Garvevex.Modbus
{
  partial class SerialMasterDlg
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
      this.checkWaitDSR = new System.Windows.Forms.CheckBox();
      this.checkWaitCTS = new System.Windows.Forms.CheckBox();
      this.lblRTSPreTxDelay = new System.Windows.Forms.Label();
      this.textRTSPreTxDelay = new System.Windows.Forms.TextBox();
      this.lblRTSPostTxDelay = new System.Windows.Forms.Label();
      this.textRTSPostTxDelay = new System.Windows.Forms.TextBox();
      this.lblSlaveTimeout = new System.Windows.Forms.Label();
      this.textSlaveTimeout = new System.Windows.Forms.TextBox();
      this.tt = new System.Windows.Forms.ToolTip(this.components);
      this.SuspendLayout();
      // 
      // btnCancel
      // 
      this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
      this.btnCancel.Location = new System.Drawing.Point(280, 124);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new System.Drawing.Size(75, 23);
      this.btnCancel.TabIndex = 8;
      this.btnCancel.Text = "Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      this.btnCancel.Click += new System.EventHandler(this.OnCancel);
      // 
      // btnOk
      // 
      this.btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
      this.btnOk.DialogResult = System.Windows.Forms.DialogResult.OK;
      this.btnOk.Location = new System.Drawing.Point(199, 124);
      this.btnOk.Name = "btnOk";
      this.btnOk.Size = new System.Drawing.Size(75, 23);
      this.btnOk.TabIndex = 7;
      this.btnOk.Text = "Ok";
      this.btnOk.UseVisualStyleBackColor = true;
      this.btnOk.Click += new System.EventHandler(this.OnOk);
      // 
      // lblDeviceID
      // 
      this.lblDeviceID.AutoSize = true;
      this.lblDeviceID.Location = new System.Drawing.Point(24, 15);
      this.lblDeviceID.Name = "lblDeviceID";
      this.lblDeviceID.Size = new System.Drawing.Size(58, 13);
      this.lblDeviceID.TabIndex = 29;
      this.lblDeviceID.Text = "Device ID:";
      // 
      // textDeviceID
      // 
      this.textDeviceID.Location = new System.Drawing.Point(88, 12);
      this.textDeviceID.Name = "textDeviceID";
      this.textDeviceID.Size = new System.Drawing.Size(71, 20);
      this.textDeviceID.TabIndex = 0;
      this.tt.SetToolTip(this.textDeviceID, "ID of target slave device.");
      // 
      // lblProtocol
      // 
      this.lblProtocol.AutoSize = true;
      this.lblProtocol.Location = new System.Drawing.Point(33, 41);
      this.lblProtocol.Name = "lblProtocol";
      this.lblProtocol.Size = new System.Drawing.Size(49, 13);
      this.lblProtocol.TabIndex = 58;
      this.lblProtocol.Text = "Protocol:";
      // 
      // cbProtocol
      // 
      this.cbProtocol.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
      this.cbProtocol.FormattingEnabled = true;
      this.cbProtocol.Location = new System.Drawing.Point(88, 38);
      this.cbProtocol.Name = "cbProtocol";
      this.cbProtocol.Size = new System.Drawing.Size(71, 21);
      this.cbProtocol.TabIndex = 1;
      this.tt.SetToolTip(this.cbProtocol, "Protocol to use in communications with modbus slave. ");
      // 
      // checkWaitDSR
      // 
      this.checkWaitDSR.AutoSize = true;
      this.checkWaitDSR.Location = new System.Drawing.Point(233, 66);
      this.checkWaitDSR.Name = "checkWaitDSR";
      this.checkWaitDSR.Size = new System.Drawing.Size(89, 17);
      this.checkWaitDSR.TabIndex = 5;
      this.checkWaitDSR.Text = "Wait for DSR";
      this.tt.SetToolTip(this.checkWaitDSR, "Flag indicating whether to wait for assertion of DSR before sending a packet. ");
      this.checkWaitDSR.UseVisualStyleBackColor = true;
      // 
      // checkWaitCTS
      // 
      this.checkWaitCTS.AutoSize = true;
      this.checkWaitCTS.Location = new System.Drawing.Point(233, 89);
      this.checkWaitCTS.Name = "checkWaitCTS";
      this.checkWaitCTS.Size = new System.Drawing.Size(87, 17);
      this.checkWaitCTS.TabIndex = 6;
      this.checkWaitCTS.Text = "Wait for CTS";
      this.tt.SetToolTip(this.checkWaitCTS, "Flag indicating whether to wait for assertion of CTS before sending a packet. ");
      this.checkWaitCTS.UseVisualStyleBackColor = true;
      // 
      // lblRTSPreTxDelay
      // 
      this.lblRTSPreTxDelay.AutoSize = true;
      this.lblRTSPreTxDelay.Location = new System.Drawing.Point(187, 15);
      this.lblRTSPreTxDelay.Name = "lblRTSPreTxDelay";
      this.lblRTSPreTxDelay.Size = new System.Drawing.Size(111, 13);
      this.lblRTSPreTxDelay.TabIndex = 62;
      this.lblRTSPreTxDelay.Text = "RTS pre-tx delay (ms):";
      // 
      // textRTSPreTxDelay
      // 
      this.textRTSPreTxDelay.Location = new System.Drawing.Point(304, 12);
      this.textRTSPreTxDelay.Name = "textRTSPreTxDelay";
      this.textRTSPreTxDelay.Size = new System.Drawing.Size(51, 20);
      this.textRTSPreTxDelay.TabIndex = 3;
      this.tt.SetToolTip(this.textRTSPreTxDelay, "The number of milliseconds to wait after raising RTS before sending a packet. ");
      // 
      // lblRTSPostTxDelay
      // 
      this.lblRTSPostTxDelay.AutoSize = true;
      this.lblRTSPostTxDelay.Location = new System.Drawing.Point(182, 41);
      this.lblRTSPostTxDelay.Name = "lblRTSPostTxDelay";
      this.lblRTSPostTxDelay.Size = new System.Drawing.Size(116, 13);
      this.lblRTSPostTxDelay.TabIndex = 64;
      this.lblRTSPostTxDelay.Text = "RTS post-tx delay (ms):";
      // 
      // textRTSPostTxDelay
      // 
      this.textRTSPostTxDelay.Location = new System.Drawing.Point(304, 38);
      this.textRTSPostTxDelay.Name = "textRTSPostTxDelay";
      this.textRTSPostTxDelay.Size = new System.Drawing.Size(51, 20);
      this.textRTSPostTxDelay.TabIndex = 4;
      this.tt.SetToolTip(this.textRTSPostTxDelay, "The number of milliseconds to wait after sending a packet, before lowering RTS.");
      // 
      // lblSlaveTimeout
      // 
      this.lblSlaveTimeout.AutoSize = true;
      this.lblSlaveTimeout.Location = new System.Drawing.Point(12, 68);
      this.lblSlaveTimeout.Name = "lblSlaveTimeout";
      this.lblSlaveTimeout.Size = new System.Drawing.Size(70, 13);
      this.lblSlaveTimeout.TabIndex = 66;
      this.lblSlaveTimeout.Text = "Timeout (ms):";
      // 
      // textSlaveTimeout
      // 
      this.textSlaveTimeout.Location = new System.Drawing.Point(88, 65);
      this.textSlaveTimeout.Name = "textSlaveTimeout";
      this.textSlaveTimeout.Size = new System.Drawing.Size(71, 20);
      this.textSlaveTimeout.TabIndex = 2;
      this.tt.SetToolTip(this.textSlaveTimeout, "The number of milliseconds to wait for the slave to respond before timing out with an error. ");
      // 
      // SerialMasterDlg
      // 
      this.AcceptButton = this.btnOk;
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.CancelButton = this.btnCancel;
      this.ClientSize = new System.Drawing.Size(367, 159);
      this.Controls.Add(this.lblSlaveTimeout);
      this.Controls.Add(this.textSlaveTimeout);
      this.Controls.Add(this.lblRTSPostTxDelay);
      this.Controls.Add(this.textRTSPostTxDelay);
      this.Controls.Add(this.lblRTSPreTxDelay);
      this.Controls.Add(this.textRTSPreTxDelay);
      this.Controls.Add(this.checkWaitCTS);
      this.Controls.Add(this.checkWaitDSR);
      this.Controls.Add(this.lblProtocol);
      this.Controls.Add(this.cbProtocol);
      this.Controls.Add(this.lblDeviceID);
      this.Controls.Add(this.textDeviceID);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.btnOk);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.Name = "SerialMasterDlg";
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
    private System.Windows.Forms.CheckBox checkWaitDSR;
    private System.Windows.Forms.CheckBox checkWaitCTS;
    protected System.Windows.Forms.Label lblRTSPreTxDelay;
    protected System.Windows.Forms.TextBox textRTSPreTxDelay;
    protected System.Windows.Forms.Label lblRTSPostTxDelay;
    protected System.Windows.Forms.TextBox textRTSPostTxDelay;
    protected System.Windows.Forms.Label lblSlaveTimeout;
    protected System.Windows.Forms.TextBox textSlaveTimeout;
    private System.Windows.Forms.ToolTip tt;
  }
}
