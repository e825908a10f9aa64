using System.ComponentModel;

namespace TorroLix.WinForms.Views.Imports;

/// <summary>
/// Target-field cell of the mapping grid: translates between the field number and its
/// <see cref="FieldChoice"/> text itself, preselects the current field when editing and commits a
/// pick at once. Windows' combo cell does the same; Mono's shows the number, parses the text as
/// the number, starts the pick at the first entry and commits only when the cell is left.
/// </summary>
internal sealed class FieldChoiceCell : DataGridViewComboBoxCell
{
    private IEnumerable<FieldChoice> Choices => DataSource as IEnumerable<FieldChoice> ?? [];

    public override object ParseFormattedValue(object formattedValue, DataGridViewCellStyle cellStyle,
        TypeConverter formattedValueTypeConverter, TypeConverter valueTypeConverter)
        => Choices.FirstOrDefault(c => c.Text == formattedValue as string)?.Value
           ?? base.ParseFormattedValue(formattedValue, cellStyle, formattedValueTypeConverter, valueTypeConverter);

    public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle dataGridViewCellStyle)
    {
        base.InitializeEditingControl(rowIndex, initialFormattedValue, dataGridViewCellStyle);
        if (DataGridView.EditingControl is ComboBox comboBox)
        {
            comboBox.SelectedValue = GetValue(rowIndex);
            comboBox.SelectionChangeCommitted -= OnSelectionChangeCommitted;
            comboBox.SelectionChangeCommitted += OnSelectionChangeCommitted;
        }
    }

    protected override object GetFormattedValue(object value, int rowIndex, ref DataGridViewCellStyle cellStyle,
        TypeConverter valueTypeConverter, TypeConverter formattedValueTypeConverter, DataGridViewDataErrorContexts context)
        => Choices.FirstOrDefault(c => Equals(c.Value, value))?.Text
           ?? base.GetFormattedValue(value, rowIndex, ref cellStyle, valueTypeConverter, formattedValueTypeConverter, context);

    private static void OnSelectionChangeCommitted(object sender, EventArgs e)
        => ((IDataGridViewEditingControl)sender).EditingControlDataGridView?.CommitEdit(DataGridViewDataErrorContexts.Commit);
}
