namespace TorroLix.WinForms.Views.Receivables;

partial class CaseActionDialog
{
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel layoutPanel;
    private System.Windows.Forms.Label introLabel;
    private System.Windows.Forms.Label dateLabel;
    private System.Windows.Forms.DateTimePicker datePicker;
    private System.Windows.Forms.Label reasonLabel;
    private System.Windows.Forms.ComboBox reasonComboBox;
    private System.Windows.Forms.Label textLabel;
    private System.Windows.Forms.TextBox textBox;
    private System.Windows.Forms.CheckBox confirmCheckBox;
    private System.Windows.Forms.FlowLayoutPanel buttonPanel;
    private System.Windows.Forms.Button cancelButton;
    private System.Windows.Forms.Button okButton;
    private System.Windows.Forms.ErrorProvider errorProvider;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        layoutPanel = new System.Windows.Forms.TableLayoutPanel();
        introLabel = new System.Windows.Forms.Label();
        dateLabel = new System.Windows.Forms.Label();
        datePicker = new System.Windows.Forms.DateTimePicker();
        reasonLabel = new System.Windows.Forms.Label();
        reasonComboBox = new System.Windows.Forms.ComboBox();
        textLabel = new System.Windows.Forms.Label();
        textBox = new System.Windows.Forms.TextBox();
        confirmCheckBox = new System.Windows.Forms.CheckBox();
        buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
        cancelButton = new System.Windows.Forms.Button();
        okButton = new System.Windows.Forms.Button();
        errorProvider = new System.Windows.Forms.ErrorProvider(components);
        layoutPanel.SuspendLayout();
        buttonPanel.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider).BeginInit();
        SuspendLayout();
        //
        // layoutPanel
        //
        layoutPanel.AutoSize = true;
        layoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        layoutPanel.ColumnCount = 2;
        layoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        layoutPanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        layoutPanel.Controls.Add(introLabel, 0, 0);
        layoutPanel.Controls.Add(dateLabel, 0, 1);
        layoutPanel.Controls.Add(datePicker, 1, 1);
        layoutPanel.Controls.Add(reasonLabel, 0, 2);
        layoutPanel.Controls.Add(reasonComboBox, 1, 2);
        layoutPanel.Controls.Add(textLabel, 0, 3);
        layoutPanel.Controls.Add(textBox, 1, 3);
        layoutPanel.Controls.Add(confirmCheckBox, 0, 4);
        layoutPanel.Controls.Add(buttonPanel, 0, 5);
        layoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        layoutPanel.Location = new System.Drawing.Point(0, 0);
        layoutPanel.Name = "layoutPanel";
        layoutPanel.Padding = new System.Windows.Forms.Padding(12);
        layoutPanel.RowCount = 6;
        layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        layoutPanel.RowStyles.Add(new System.Windows.Forms.RowStyle());
        layoutPanel.Size = new System.Drawing.Size(484, 251);
        layoutPanel.TabIndex = 0;
        //
        // introLabel
        //
        introLabel.AutoSize = true;
        layoutPanel.SetColumnSpan(introLabel, 2);
        introLabel.Margin = new System.Windows.Forms.Padding(3, 0, 3, 10);
        introLabel.MaximumSize = new System.Drawing.Size(450, 0);
        introLabel.Name = "introLabel";
        introLabel.Size = new System.Drawing.Size(0, 15);
        introLabel.TabIndex = 0;
        //
        // dateLabel
        //
        dateLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        dateLabel.AutoSize = true;
        dateLabel.Name = "dateLabel";
        dateLabel.Size = new System.Drawing.Size(40, 15);
        dateLabel.TabIndex = 1;
        dateLabel.Text = "Datum";
        //
        // datePicker
        //
        datePicker.Format = System.Windows.Forms.DateTimePickerFormat.Short;
        datePicker.Margin = new System.Windows.Forms.Padding(3, 3, 24, 3);
        datePicker.Name = "datePicker";
        datePicker.Size = new System.Drawing.Size(140, 23);
        datePicker.TabIndex = 2;
        //
        // reasonLabel
        //
        reasonLabel.Anchor = System.Windows.Forms.AnchorStyles.Left;
        reasonLabel.AutoSize = true;
        reasonLabel.Name = "reasonLabel";
        reasonLabel.Size = new System.Drawing.Size(36, 15);
        reasonLabel.TabIndex = 3;
        reasonLabel.Text = "Zweck";
        //
        // reasonComboBox
        //
        reasonComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
        reasonComboBox.Margin = new System.Windows.Forms.Padding(3, 3, 24, 3);
        reasonComboBox.Name = "reasonComboBox";
        reasonComboBox.Size = new System.Drawing.Size(220, 23);
        reasonComboBox.TabIndex = 4;
        //
        // textLabel
        //
        textLabel.AutoSize = true;
        textLabel.Margin = new System.Windows.Forms.Padding(3, 6, 3, 0);
        textLabel.Name = "textLabel";
        textLabel.Size = new System.Drawing.Size(58, 15);
        textLabel.TabIndex = 5;
        textLabel.Text = "Begründung";
        //
        // textBox
        //
        textBox.Dock = System.Windows.Forms.DockStyle.Fill;
        textBox.Margin = new System.Windows.Forms.Padding(3, 3, 24, 3);
        textBox.Multiline = true;
        textBox.Name = "textBox";
        textBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
        textBox.Size = new System.Drawing.Size(330, 70);
        textBox.TabIndex = 6;
        //
        // confirmCheckBox
        //
        confirmCheckBox.AutoSize = true;
        layoutPanel.SetColumnSpan(confirmCheckBox, 2);
        confirmCheckBox.Margin = new System.Windows.Forms.Padding(3, 8, 24, 3);
        confirmCheckBox.MaximumSize = new System.Drawing.Size(450, 0);
        confirmCheckBox.Name = "confirmCheckBox";
        confirmCheckBox.Size = new System.Drawing.Size(15, 14);
        confirmCheckBox.TabIndex = 7;
        confirmCheckBox.UseVisualStyleBackColor = true;
        //
        // buttonPanel
        //
        buttonPanel.AutoSize = true;
        layoutPanel.SetColumnSpan(buttonPanel, 2);
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(okButton);
        buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
        buttonPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        buttonPanel.Margin = new System.Windows.Forms.Padding(3, 12, 3, 3);
        buttonPanel.Name = "buttonPanel";
        buttonPanel.Size = new System.Drawing.Size(454, 31);
        buttonPanel.TabIndex = 8;
        //
        // cancelButton
        //
        cancelButton.AutoSize = true;
        cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        cancelButton.Name = "cancelButton";
        cancelButton.Size = new System.Drawing.Size(90, 25);
        cancelButton.TabIndex = 1;
        cancelButton.Text = "Abbrechen";
        cancelButton.UseVisualStyleBackColor = true;
        //
        // okButton
        //
        okButton.AutoSize = true;
        okButton.Name = "okButton";
        okButton.Size = new System.Drawing.Size(90, 25);
        okButton.TabIndex = 0;
        okButton.Text = "OK";
        okButton.UseVisualStyleBackColor = true;
        okButton.Click += OnOkButtonClick;
        //
        // errorProvider
        //
        errorProvider.BlinkStyle = System.Windows.Forms.ErrorBlinkStyle.NeverBlink;
        errorProvider.ContainerControl = this;
        //
        // CaseActionDialog
        //
        AcceptButton = okButton;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        AutoSize = true;
        AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        CancelButton = cancelButton;
        ClientSize = new System.Drawing.Size(484, 251);
        Controls.Add(layoutPanel);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(500, 160);
        Name = "CaseActionDialog";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        layoutPanel.ResumeLayout(false);
        layoutPanel.PerformLayout();
        buttonPanel.ResumeLayout(false);
        buttonPanel.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)errorProvider).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
