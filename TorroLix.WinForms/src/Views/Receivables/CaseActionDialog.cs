/*
 * Shows a modal form that asks for the inputs of one action on a case, with each input row shown
 * or hidden by the options it is given. The constructor fills and configures the rows. The OK
 * handler validates them, stores a CaseActionInput in Result and closes with OK. Ask creates,
 * shows and disposes the dialog, returning Result only when OK was chosen and null otherwise.
 */
using TorroLix.Domain.Receivables;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Receivables;

/// <summary>
/// Modaler Dialog für Maßnahmen an einem Fall: optional mit Datum, Wirkungsgrund,
/// Begründung und ausdrücklicher Bestätigung.
/// </summary>
internal sealed partial class CaseActionDialog : Form
{
    private readonly CaseActionDialogOptions _options;
    private readonly DateTime _defaultDate;
    /// <summary>
    /// Becomes true the first time a checked optional date picker raises ValueChanged, so the reset
    /// to the default date happens only once.
    /// </summary>
    private bool _optionalDateInitialized;

    public CaseActionDialog(CaseActionDialogOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        _options = options;
        InitializeComponent();

        UiStyler.StyleDialog(this, okButton, options.OkRole, cancelButton, styleLabels: true);
        // Mono sizes the auto-sized dialog without the rows that span both columns and ignores its
        // MinimumSize; the layout's own minimum keeps the dialog at least at that size.
        layoutPanel.MinimumSize = MinimumSize - (Size - ClientSize);

        Text = options.Title;
        introLabel.Text = options.Intro;
        okButton.Text = options.OkText;

        var hasDate = options.DateCaption is not null;
        dateLabel.Visible = datePicker.Visible = hasDate;
        if (hasDate)
        {
            dateLabel.Text = options.DateCaption!;
            datePicker.ShowCheckBox = options.DateOptional;
            if (options.MinDate is { } minDate)
            {
                datePicker.MinDate = minDate.ToDateTime(TimeOnly.MinValue);
            }

            // The start date falls back from DefaultDate to MinDate to today, always at midnight.
            // For example, with no DefaultDate but a MinDate set, the picker opens on MinDate.
            _defaultDate = (options.DefaultDate ?? options.MinDate ?? DateOnly.FromDateTime(DateTime.Today)).ToDateTime(TimeOnly.MinValue);
            datePicker.Value = _defaultDate;
            // A mandatory date starts checked. An optional one starts unchecked, so no date is
            // returned unless the user ticks it.
            datePicker.Checked = !options.DateOptional;
            datePicker.ValueChanged += OnDateValueChanged;
        }

        reasonLabel.Visible = reasonComboBox.Visible = options.AskFollowUpReason;
        if (options.AskFollowUpReason)
        {
            foreach (var reason in new[] { FollowUpReason.PaymentPromiseCheck, FollowUpReason.DisputeReview, FollowUpReason.General })
            {
                reasonComboBox.Items.Add(new FollowUpReasonChoice(reason));
            }

            // The array order must match the items added above. If the default is null or not in
            // the list, IndexOf gives -1 and Math.Max clamps it to 0, which selects
            // PaymentPromiseCheck.
            reasonComboBox.SelectedIndex = Math.Max(0, Array.IndexOf(
            [
                FollowUpReason.PaymentPromiseCheck,
                FollowUpReason.DisputeReview,
                FollowUpReason.General
            ], options.DefaultFollowUpReason));
        }

        var hasText = options.TextCaption is not null;
        textLabel.Visible = textBox.Visible = hasText;
        textLabel.Text = options.TextCaption ?? string.Empty;
        textBox.MaxLength = 400;
        if (hasText && options.DefaultText is { } defaultText)
        {
            // MaxLength only limits typing, so a longer default text is cut here to its first 400
            // characters.
            textBox.Text = defaultText.Length > textBox.MaxLength
                ? defaultText[..textBox.MaxLength]
                : defaultText;
        }

        confirmCheckBox.Visible = options.ConfirmText is not null;
        confirmCheckBox.Text = options.ConfirmText ?? string.Empty;
    }

    public CaseActionInput? Result { get; private set; }

    public static CaseActionInput? Ask(IWin32Window owner, CaseActionDialogOptions options)
    {
        using var dialog = new CaseActionDialog(options);
        return dialog.ShowDialog(owner) == DialogResult.OK ? dialog.Result : null;
    }

    private void OnDateValueChanged(object? sender, EventArgs e)
    {
        // Setting Value inside this handler raises ValueChanged again, but the flag is already
        // set, so the handler does nothing the second time.
        if (_options.DateOptional && datePicker.Checked && !_optionalDateInitialized)
        {
            _optionalDateInitialized = true;
            datePicker.Value = _defaultDate;
        }
    }

    private void OnOkButtonClick(object? sender, EventArgs e)
    {
        errorProvider.Clear();
        var valid = true;

        DateOnly? dateValue = null;
        // The date is read only when its row is shown and it is either mandatory or checked;
        // otherwise dateValue stays null.
        if (datePicker.Visible && (!_options.DateOptional || datePicker.Checked))
        {
            var picked = datePicker.Value;
            dateValue = DateOnly.FromDateTime(picked.Date);
            if (_options.MinDate is { } minDate && dateValue < minDate)
            {
                errorProvider.SetError(datePicker, $"Das Datum darf nicht vor dem {DisplayTexts.FormatDate(minDate)} liegen.");
                valid = false;
            }
        }

        var text = textBox.Visible ? textBox.Text.Trim() : null;
        if (_options.TextRequired && string.IsNullOrEmpty(text))
        {
            errorProvider.SetError(textBox, "Bitte eine Begründung angeben.");
            valid = false;
        }

        if (confirmCheckBox.Visible && !confirmCheckBox.Checked)
        {
            errorProvider.SetError(confirmCheckBox, "Bitte ausdrücklich bestätigen.");
            valid = false;
        }

        // Every check runs before this return, so all failing fields show their error markers at
        // the same time.
        if (!valid)
        {
            return;
        }

        // A follow-up reason is returned only when its combo box is shown.
        var followUpReason = reasonComboBox.Visible && reasonComboBox.SelectedItem is FollowUpReasonChoice choice
            ? choice.Reason
            : null as FollowUpReason?;

        // Trimmed text that is empty, including whitespace-only input, is passed on as null.
        Result = new CaseActionInput(dateValue, followUpReason, string.IsNullOrEmpty(text) ? null : text);
        // Setting DialogResult to OK ends ShowDialog, and Ask then reads Result.
        DialogResult = DialogResult.OK;
        Close();
    }

    /// <summary>ComboBox-Eintrag mit deutscher Wirkungsgrund-Bezeichnung als Anzeigetext.</summary>
    private sealed record FollowUpReasonChoice(FollowUpReason Reason)
    {
        /// <summary>
        /// The combo box shows each item through ToString, so this supplies the display text for
        /// the reason.
        /// </summary>
        public override string ToString() => DisplayTexts.For(Reason);
    }
}
