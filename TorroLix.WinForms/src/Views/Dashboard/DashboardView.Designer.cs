namespace TorroLix.WinForms.Views.Dashboard;

partial class DashboardView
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

    #region Component Designer generated code

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        viewToolStrip = new ToolStrip();
        refreshButton = new ToolStripButton();
        toolStripSeparator = new ToolStripSeparator();
        asOfLabel = new ToolStripLabel();
        contentPanel = new Panel();
        kpiGroupBox = new GroupBox();
        kpiTable = new TableLayoutPanel();
        noteLabel = new Label();
        viewToolStrip.SuspendLayout();
        contentPanel.SuspendLayout();
        kpiGroupBox.SuspendLayout();
        SuspendLayout();
        //
        // viewToolStrip
        //
        viewToolStrip.GripStyle = ToolStripGripStyle.Hidden;
        viewToolStrip.Items.AddRange(new ToolStripItem[] { refreshButton, toolStripSeparator, asOfLabel });
        viewToolStrip.Location = new Point(0, 0);
        viewToolStrip.Name = "viewToolStrip";
        viewToolStrip.Padding = new Padding(8, 2, 8, 2);
        viewToolStrip.Size = new Size(1000, 27);
        viewToolStrip.TabIndex = 0;
        //
        // refreshButton
        //
        refreshButton.DisplayStyle = ToolStripItemDisplayStyle.Text;
        refreshButton.Name = "refreshButton";
        refreshButton.Text = "&Aktualisieren";
        refreshButton.Click += OnRefreshButtonClick;
        //
        // toolStripSeparator
        //
        toolStripSeparator.Name = "toolStripSeparator";
        //
        // asOfLabel
        //
        asOfLabel.Name = "asOfLabel";
        //
        // contentPanel
        //
        contentPanel.AutoScroll = true;
        contentPanel.Controls.Add(noteLabel);
        contentPanel.Controls.Add(kpiGroupBox);
        contentPanel.Dock = DockStyle.Fill;
        contentPanel.Location = new Point(0, 27);
        contentPanel.Name = "contentPanel";
        contentPanel.Padding = new Padding(12);
        contentPanel.Size = new Size(1000, 573);
        contentPanel.TabIndex = 1;
        //
        // kpiGroupBox
        //
        kpiGroupBox.AutoSize = true;
        kpiGroupBox.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        kpiGroupBox.Controls.Add(kpiTable);
        kpiGroupBox.Dock = DockStyle.Top;
        kpiGroupBox.Location = new Point(12, 12);
        kpiGroupBox.Name = "kpiGroupBox";
        kpiGroupBox.Padding = new Padding(12);
        kpiGroupBox.Size = new Size(976, 60);
        kpiGroupBox.TabIndex = 0;
        kpiGroupBox.TabStop = false;
        kpiGroupBox.Text = "Kennzahlen";
        //
        // kpiTable
        //
        kpiTable.AutoSize = true;
        kpiTable.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        kpiTable.ColumnCount = 2;
        kpiTable.ColumnStyles.Add(new ColumnStyle());
        kpiTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        kpiTable.Dock = DockStyle.Top;
        kpiTable.Location = new Point(12, 28);
        kpiTable.Name = "kpiTable";
        kpiTable.RowCount = 0;
        kpiTable.Size = new Size(952, 20);
        kpiTable.TabIndex = 0;
        //
        // noteLabel
        //
        noteLabel.AutoSize = true;
        noteLabel.Dock = DockStyle.Top;
        noteLabel.MaximumSize = new Size(900, 0);
        noteLabel.Location = new Point(12, 72);
        noteLabel.Name = "noteLabel";
        noteLabel.Padding = new Padding(0, 10, 0, 0);
        noteLabel.Size = new Size(0, 25);
        noteLabel.TabIndex = 1;
        //
        // DashboardView
        //
        AutoScaleDimensions = new SizeF(7F, 15F);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(contentPanel);
        Controls.Add(viewToolStrip);
        Name = "DashboardView";
        Size = new Size(1000, 600);
        viewToolStrip.ResumeLayout(false);
        viewToolStrip.PerformLayout();
        contentPanel.ResumeLayout(false);
        contentPanel.PerformLayout();
        kpiGroupBox.ResumeLayout(false);
        kpiGroupBox.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion

    private ToolStrip viewToolStrip;
    private ToolStripButton refreshButton;
    private ToolStripSeparator toolStripSeparator;
    private ToolStripLabel asOfLabel;
    private Panel contentPanel;
    private GroupBox kpiGroupBox;
    private TableLayoutPanel kpiTable;
    private Label noteLabel;
}
