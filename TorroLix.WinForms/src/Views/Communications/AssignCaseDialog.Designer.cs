namespace TorroLix.WinForms.Views.Communications;

partial class AssignCaseDialog
{
    private System.ComponentModel.IContainer? components = null;

    private System.Windows.Forms.TableLayoutPanel layoutTable;
    private System.Windows.Forms.Label messageLabel;
    private System.Windows.Forms.Label searchLabel;
    private System.Windows.Forms.TextBox searchTextBox;
    private System.Windows.Forms.DataGridView casesGrid;
    private System.Windows.Forms.DataGridViewTextBoxColumn customerColumn;
    private System.Windows.Forms.DataGridViewTextBoxColumn invoiceColumn;
    private System.Windows.Forms.DataGridViewTextBoxColumn amountColumn;
    private System.Windows.Forms.DataGridViewTextBoxColumn dueColumn;
    private System.Windows.Forms.DataGridViewTextBoxColumn statusColumn;
    private System.Windows.Forms.FlowLayoutPanel buttonPanel;
    private System.Windows.Forms.Button cancelButton;
    private System.Windows.Forms.Button okButton;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        layoutTable = new TableLayoutPanel();
        messageLabel = new Label();
        searchLabel = new Label();
        searchTextBox = new TextBox();
        casesGrid = new DataGridView();
        customerColumn = new DataGridViewTextBoxColumn();
        invoiceColumn = new DataGridViewTextBoxColumn();
        amountColumn = new DataGridViewTextBoxColumn();
        dueColumn = new DataGridViewTextBoxColumn();
        statusColumn = new DataGridViewTextBoxColumn();
        buttonPanel = new FlowLayoutPanel();
        cancelButton = new Button();
        okButton = new Button();

        layoutTable.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)casesGrid).BeginInit();
        buttonPanel.SuspendLayout();
        SuspendLayout();

        layoutTable.ColumnCount = 2;
        layoutTable.ColumnStyles.Add(new ColumnStyle());
        layoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layoutTable.Controls.Add(messageLabel, 0, 0);
        layoutTable.Controls.Add(searchLabel, 0, 1);
        layoutTable.Controls.Add(searchTextBox, 1, 1);
        layoutTable.Controls.Add(casesGrid, 0, 2);
        layoutTable.Controls.Add(buttonPanel, 0, 3);
        layoutTable.Dock = DockStyle.Fill;
        layoutTable.Name = "layoutTable";
        layoutTable.Padding = new Padding(12);
        layoutTable.RowCount = 4;
        layoutTable.RowStyles.Add(new RowStyle());
        layoutTable.RowStyles.Add(new RowStyle());
        layoutTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layoutTable.RowStyles.Add(new RowStyle());
        layoutTable.SetColumnSpan(messageLabel, 2);
        layoutTable.SetColumnSpan(casesGrid, 2);
        layoutTable.SetColumnSpan(buttonPanel, 2);
        layoutTable.TabIndex = 0;

        messageLabel.AutoSize = true;
        messageLabel.Margin = new Padding(3, 0, 3, 10);
        messageLabel.MaximumSize = new Size(820, 0);
        messageLabel.Name = "messageLabel";
        messageLabel.UseMnemonic = false;

        searchLabel.Anchor = AnchorStyles.Left;
        searchLabel.AutoSize = true;
        searchLabel.Name = "searchLabel";
        searchLabel.Text = "&Suchen (Kunde, Rechnung):";

        searchTextBox.Dock = DockStyle.Fill;
        searchTextBox.Name = "searchTextBox";
        searchTextBox.TabIndex = 1;
        searchTextBox.TextChanged += OnSearchTextChanged;

        casesGrid.AllowUserToAddRows = false;
        casesGrid.AllowUserToDeleteRows = false;
        casesGrid.AutoGenerateColumns = false;
        casesGrid.BackgroundColor = SystemColors.Window;
        casesGrid.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] { customerColumn, invoiceColumn, amountColumn, dueColumn, statusColumn });
        casesGrid.Dock = DockStyle.Fill;
        casesGrid.MultiSelect = false;
        casesGrid.Name = "casesGrid";
        casesGrid.ReadOnly = true;
        casesGrid.RowHeadersVisible = false;
        casesGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        casesGrid.TabIndex = 2;
        casesGrid.CellDoubleClick += OnCasesGridCellDoubleClick;

        customerColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        customerColumn.DataPropertyName = "Customer";
        customerColumn.HeaderText = "Kunde";
        customerColumn.Name = "customerColumn";

        invoiceColumn.DataPropertyName = "Invoice";
        invoiceColumn.HeaderText = "Rechnung";
        invoiceColumn.Name = "invoiceColumn";
        invoiceColumn.Width = 140;

        amountColumn.DataPropertyName = "OpenAmount";
        amountColumn.HeaderText = "Offen";
        amountColumn.Name = "amountColumn";
        amountColumn.Width = 120;

        dueColumn.DataPropertyName = "DueDate";
        dueColumn.HeaderText = "Fällig am";
        dueColumn.Name = "dueColumn";
        dueColumn.Width = 100;

        statusColumn.DataPropertyName = "Status";
        statusColumn.HeaderText = "Status";
        statusColumn.Name = "statusColumn";
        statusColumn.Width = 160;

        buttonPanel.AutoSize = true;
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(okButton);
        buttonPanel.Dock = DockStyle.Fill;
        buttonPanel.FlowDirection = FlowDirection.RightToLeft;
        buttonPanel.Margin = new Padding(0, 10, 0, 0);
        buttonPanel.Name = "buttonPanel";
        buttonPanel.TabIndex = 3;

        cancelButton.AutoSize = true;
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.Name = "cancelButton";
        cancelButton.Text = "Abbrechen";
        cancelButton.UseVisualStyleBackColor = true;

        okButton.AutoSize = true;
        okButton.Name = "okButton";
        okButton.Text = "&Zuordnen";
        okButton.UseVisualStyleBackColor = true;
        okButton.Click += OnOkButtonClick;

        AcceptButton = okButton;
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        CancelButton = cancelButton;
        ClientSize = new Size(860, 520);
        Controls.Add(layoutTable);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new Size(600, 400);
        Name = "AssignCaseDialog";
        ShowIcon = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Text = "Nachricht einem Vorgang zuordnen";

        layoutTable.ResumeLayout(false);
        layoutTable.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)casesGrid).EndInit();
        buttonPanel.ResumeLayout(false);
        buttonPanel.PerformLayout();
        ResumeLayout(false);
    }
}
