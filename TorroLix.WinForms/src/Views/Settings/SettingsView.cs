/*
 * Edits the IMAP and SMTP mailbox connection settings and stacks three further settings sections
 * below them in one scrolling panel. Each activation reloads the form through
 * MailboxSettingsService. Save, connection test and password replacement or removal go through
 * RunAsync, which sets the shared busy flag and runs the service call on the thread pool under the
 * view's lifetime token. After an action the form is reloaded, which refreshes the password and
 * configured flags. UpdateState then enables or disables the buttons from those flags and the busy
 * flag.
 */
using System.ComponentModel;
using Microsoft.Extensions.Logging;

using TorroLix.Application.Communications;
using TorroLix.Application.Email;
using TorroLix.Domain.Common;
using TorroLix.Domain.Communications;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Settings;

/// <summary>
/// Edits the mailbox (email) connection settings on the Settings tab.
/// </summary>
/// <remarks>
/// Saving, connection tests, and password replacement or removal each run
/// off the UI thread, and the buttons are disabled while a request is in
/// flight. A stored password is never shown again.
/// </remarks>
internal sealed class SettingsView : UserControl, IActivatableView, IUnsavedChangesView
{
    // Implicit-TLS ports: IMAPS has been 993 since RFC 2595 and SMTP over
    // implicit TLS 465 per RFC 8314. The STARTTLS ports are 143 (IMAP) and
    // 587 (message submission) - switching the security mode adjusts the
    // offered port only while it is one of these standard values, so
    // deliberately chosen non-standard ports survive a mode change.
    private const int ImapImplicitTlsPort = 993;
    /// <summary>
    /// The two security-change handlers pass these pairs to AdjustDefaultPort, one pair for IMAP
    /// and one for SMTP.
    /// </summary>
    private const int ImapStartTlsPort = 143;
    private const int SmtpImplicitTlsPort = 465;
    private const int SmtpStartTlsPort = 587;

    /// <summary>
    /// Every read and write of mailbox settings goes through this service, and each call is wrapped
    /// in Task.Run so it runs off the UI thread.
    /// </summary>
    private readonly MailboxSettingsService _settings;
    private readonly AiSettingsSection _aiSection;
    private readonly EmailSignatureSection _signatureSection;
    private readonly DataSafetySection _dataSafetySection;
    private readonly ILogger<SettingsView> _logger;
    /// <summary>
    /// Its token is passed to every service call and every Task.Run. OnHandleDestroyed cancels it,
    /// and the OperationCanceledException filters in LoadAsync and RunAsync test it, so only a
    /// teardown cancellation is swallowed silently.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// True only while RunAsync is running an action; UpdateState derives button enablement and the
    /// wait cursor from it, and LoadAsync does not set it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Mirrors the last successful load and changes only in LoadAsync, which is why each action
    /// reloads afterwards; it enables the remove button and picks the password hint text.
    /// </summary>
    private bool _hasPassword;
    /// <summary>
    /// True when the service returned stored values; test and replace stay disabled until a save
    /// has produced them.
    /// </summary>
    private bool _isConfigured;

    /// <summary>
    /// Owns the ErrorProvider created in InitializeComponent and is disposed in Dispose.
    /// </summary>
    private IContainer? components;
    private Panel _contentPanel = null!;
    private GroupBox _mailboxGroupBox = null!;
    private TableLayoutPanel _layoutTable = null!;
    private Label _emailLabel = null!;
    private TextBox _emailTextBox = null!;
    private Label _imapHostLabel = null!;
    private TextBox _imapHostTextBox = null!;
    private Label _imapPortLabel = null!;
    private NumericUpDown _imapPortNumeric = null!;
    private Label _imapSecurityLabel = null!;
    private ComboBox _imapSecurityComboBox = null!;
    private Label _smtpHostLabel = null!;
    private TextBox _smtpHostTextBox = null!;
    private Label _smtpPortLabel = null!;
    private NumericUpDown _smtpPortNumeric = null!;
    private Label _smtpSecurityLabel = null!;
    private ComboBox _smtpSecurityComboBox = null!;
    private Label _usernameLabel = null!;
    private TextBox _usernameTextBox = null!;
    private Label _passwordLabel = null!;
    private TextBox _passwordTextBox = null!;
    private Label _passwordStateLabel = null!;
    private FlowLayoutPanel _buttonPanel = null!;
    private Button _saveButton = null!;
    private Button _testButton = null!;
    private Button _replacePasswordButton = null!;
    private Button _removePasswordButton = null!;
    private Label _resultLabel = null!;
    private Label _noteLabel = null!;
    private ErrorProvider _errorProvider = null!;

    public SettingsView(
        MailboxSettingsService settings,
        AiSettingsSection aiSection,
        EmailSignatureSection signatureSection,
        DataSafetySection dataSafetySection,
        ILogger<SettingsView> logger)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(aiSection);
        ArgumentNullException.ThrowIfNull(signatureSection);
        ArgumentNullException.ThrowIfNull(dataSafetySection);
        ArgumentNullException.ThrowIfNull(logger);

        _settings = settings;
        _aiSection = aiSection;
        _signatureSection = signatureSection;
        _dataSafetySection = dataSafetySection;
        _logger = logger;

        // Must run before any styling or section placement below, because every control field
        // stays null until it is created here.
        InitializeComponent();
        UiStyler.StyleSurface(this);
        UiStyler.ApplyButton(_saveButton, ButtonRole.Primary);
        UiStyler.ApplyButton(_testButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_replacePasswordButton, ButtonRole.Secondary);
        UiStyler.ApplyButton(_removePasswordButton, ButtonRole.Danger);
        UiStyler.ApplySecondaryText(_passwordStateLabel);
        UiStyler.ApplySecondaryText(_noteLabel);

        // Tab indexes 1 to 3 place the sections after the mailbox group, which has index 0 inside
        // the content panel.
        _aiSection.TabIndex = 1;
        _contentPanel.Controls.Add(_aiSection);
        // Place the sections below the mailbox group whenever a section
        // above them changes its height.
        _mailboxGroupBox.SizeChanged += (_, _) => PlaceSections();

        _signatureSection.TabIndex = 2;
        _contentPanel.Controls.Add(_signatureSection);
        // A height change in the AI section moves the signature and data safety sections; the
        // signature section's handler then moves data safety again.
        _aiSection.SizeChanged += (_, _) => PlaceSections();

        _dataSafetySection.TabIndex = 3;
        _contentPanel.Controls.Add(_dataSafetySection);
        _signatureSection.SizeChanged += (_, _) => PlaceSections();
        // Positions the sections once, after all three have been added, since no SizeChanged may
        // fire before the first layout.
        PlaceSections();

        // Each combo box gets its own SecurityChoice instances, one per enum member, in enum
        // declaration order.
        foreach (MailSecurityMode mode in Enum.GetValues<MailSecurityMode>())
        {
            _imapSecurityComboBox.Items.Add(new SecurityChoice(mode));
            _smtpSecurityComboBox.Items.Add(new SecurityChoice(mode));
        }

        // These defaults match the initial port values 993 and 587 set in InitializeComponent, so
        // the port and mode pairs start out consistent.
        SelectSecurity(_imapSecurityComboBox, MailSecurityMode.SslOnConnect);
        SelectSecurity(_smtpSecurityComboBox, MailSecurityMode.StartTls);

        _noteLabel.Text = "Synchronisiert wird ausschließlich der Posteingang (INBOX) dieses Postfachs; Nachrichten werden dabei weder als gelesen markiert noch verschoben oder gelöscht. Unterstützt wird die Anmeldung mit Benutzername und Passwort bzw. App-Passwort; Anbieter, die nur OAuth zulassen, folgen in einer späteren Version. Die Verbindung ist immer verschlüsselt, das Serverzertifikat wird immer geprüft. Das Passwort wird verschlüsselt in Ihrem Windows-Benutzerprofil gespeichert und nie wieder angezeigt.";
    }

    /// <summary>
    /// Loads the current settings every time the tab is selected, so a later
    /// edit elsewhere never shows a stale form.
    /// </summary>
    public async Task ActivateAsync(CancellationToken cancellationToken)
    {
        // Runs sequentially on the UI context: the mailbox form first, then the AI and data safety
        // sections, and the signature section last.
        await LoadAsync().ConfigureAwait(true);
        await _aiSection.LoadAsync().ConfigureAwait(true);
        await _dataSafetySection.LoadAsync().ConfigureAwait(true);

        // Reload the entry only when no unsaved edits would be discarded.
        if (!_signatureSection.HasUnsavedChanges)
            await _signatureSection.LoadAsync().ConfigureAwait(true);
    }

    /// <summary>
    /// The shell asks before leaving the tab that unsaved
    /// signature edits would otherwise be lost silently.
    /// </summary>
    public bool ConfirmLeave() => _signatureSection.ConfirmDiscardChanges();

    private void PlaceSections()
    {
        // Each section sits 12 pixels below the bottom of the control above it; for example, if
        // the group box bottom is 532, the AI section goes to y 544, and the signature section
        // goes to the AI section's bottom plus 12.
        _aiSection.Location = new Point(_mailboxGroupBox.Left, _mailboxGroupBox.Bottom + 12);
        _signatureSection.Location = new Point(_aiSection.Left, _aiSection.Bottom + 12);
        _dataSafetySection.Location = new Point(_signatureSection.Left, _signatureSection.Bottom + 12);
    }

    /// <inheritdoc />
    protected override void OnHandleDestroyed(EventArgs e)
    {
        // A recreated handle keeps the CancellationTokenSource - only a real
        // teardown may cancel in-flight probes.
        if (!RecreatingHandle)
            _lifetime.Cancel();

        // The base handler runs after cancellation, so in-flight work is already signalled before
        // the handle is gone.
        base.OnHandleDestroyed(e);
    }

    /// <summary>
    /// Matches by mode; if no item carries the mode, the current selection is left unchanged.
    /// </summary>
    private static void SelectSecurity(ComboBox comboBox, MailSecurityMode mode)
    {
        foreach (object item in comboBox.Items)
        {
            if (item is SecurityChoice choice && choice.Mode == mode)
            {
                comboBox.SelectedItem = choice;
                return;
            }
        }
    }

    /// <summary>
    /// Falls back to SslOnConnect when nothing is selected, for instance before the items are
    /// added.
    /// </summary>
    private static MailSecurityMode SelectedSecurity(ComboBox comboBox) =>
        comboBox.SelectedItem is SecurityChoice choice ? choice.Mode : MailSecurityMode.SslOnConnect;

    private async Task LoadAsync()
    {
        try
        {
            // Task.Run keeps the service call off the UI thread, and ConfigureAwait(true) returns
            // to it, so the control updates below are made on the thread that owns them.
            MailboxSettingsView view = await Task.Run(
                () => _settings.GetAsync(_lifetime.Token), _lifetime.Token).ConfigureAwait(true);

            _hasPassword = view.HasPassword;
            // The flags are set before the fields are filled; if GetAsync throws, both keep their
            // earlier values.
            _isConfigured = view.Values is not null;

            if (view.Values is { } values)
            {
                _emailTextBox.Text = values.EmailAddress;
                _imapHostTextBox.Text = values.ImapHost;
                // The NumericUpDown setter throws ArgumentOutOfRangeException for a stored port
                // outside 1 to 65535, and the general catch below then reports it.
                _imapPortNumeric.Value = values.ImapPort;
                SelectSecurity(_imapSecurityComboBox, values.ImapSecurity);
                _smtpHostTextBox.Text = values.SmtpHost;
                _smtpPortNumeric.Value = values.SmtpPort;
                SelectSecurity(_smtpSecurityComboBox, values.SmtpSecurity);
                _usernameTextBox.Text = values.Username;
            }
            else
            {
                // Without stored values the fields keep their current contents, which are the
                // InitializeComponent defaults on a first load.
                UiStyler.ShowStatus(
                    _resultLabel,
                    StatusRole.Information,
                    "„Verbindung testen“ und „Passwort ersetzen“ sind verfügbar, sobald das Postfach gespeichert wurde.");
            }

            // The password box is cleared on every load, so a typed password is never kept across
            // a reload.
            _passwordTextBox.Clear();
            // Refreshes the password hint and the buttons from the flags just loaded.
            UpdateState();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The view was torn down while loading - nothing to report.
        }
        catch (Exception exception)
        {
            // Load failures are logged with details, while the user sees only a generic message.
            _logger.LogError(exception, "Postfacheinstellungen konnten nicht geladen werden.");
            UserMessages.ShowError(this, "Die Postfacheinstellungen konnten nicht geladen werden.");
        }
    }

    private void UpdateState()
    {
        _passwordStateLabel.Text = _hasPassword
            ? "Ein Passwort ist hinterlegt (wird nicht angezeigt). Leer lassen, um es beizubehalten."
            : "Es ist kein Passwort hinterlegt.";

        // Saving is allowed even for an unconfigured mailbox, because it is the way to configure
        // one; testing and replacing need saved settings, and removing needs a stored password.
        _saveButton.Enabled = !_busy;
        _testButton.Enabled = !_busy && _isConfigured;
        _replacePasswordButton.Enabled = !_busy && _isConfigured;
        _removePasswordButton.Enabled = !_busy && _hasPassword;
        UseWaitCursor = _busy;
    }

    /// <summary>
    /// Takes a snapshot of the raw field text, untrimmed, and the port casts stay within the 1 to
    /// 65535 range the controls enforce.
    /// </summary>
    private MailboxSettingsValues CurrentValues() => new(
        _emailTextBox.Text,
        _imapHostTextBox.Text,
        (int)_imapPortNumeric.Value,
        SelectedSecurity(_imapSecurityComboBox),
        _smtpHostTextBox.Text,
        (int)_smtpPortNumeric.Value,
        SelectedSecurity(_smtpSecurityComboBox),
        _usernameTextBox.Text,
        // This form offers sign-in with user name and password only.
        MailAuthenticationMode.Password);

    /// <summary>
    /// Checks the form's syntax; returns <see langword="false"/> and marks
    /// each invalid field with an inline error provider message.
    /// These are plausibility checks only.
    /// </summary>
    private bool ValidateInputs()
    {
        // Clears earlier markers first, so a field that was corrected loses its error icon.
        _errorProvider.Clear();
        bool valid = true;

        // Only the null check matters here; the normalised address is discarded, and CurrentValues
        // still sends the text as typed.
        if (EmailAddresses.TryNormalize(_emailTextBox.Text) is null)
        {
            _errorProvider.SetError(_emailTextBox, "Bitte eine gültige E-Mail-Adresse eingeben.");
            valid = false;
        }

        // The host is trimmed and lowercased only for this check; the stored value is the text as
        // entered.
        foreach ((TextBox box, string label) in new[] { (_imapHostTextBox, "IMAP-Server"), (_smtpHostTextBox, "SMTP-Server") })
        {
            if (!HostNames.IsValid(box.Text.Trim().ToLowerInvariant()))
            {
                _errorProvider.SetError(box, $"Bitte den {label} ohne Protokoll, Pfad oder Port angeben (z. B. mail.example.de).");
                valid = false;
            }
        }

        // A user name made only of whitespace is rejected.
        if (string.IsNullOrWhiteSpace(_usernameTextBox.Text))
        {
            _errorProvider.SetError(_usernameTextBox, "Bitte den Benutzernamen eingeben.");
            valid = false;
        }

        // Every check runs even after the first failure, so all invalid fields are marked at once.
        return valid;
    }

    // Every server round trip goes through this wrapper so the tab stays
    // responsive and a late answer after teardown is never shown.
    private async Task RunAsync(Func<CancellationToken, Task> action)
    {
        // Because the click handlers are async void on the UI thread, a second action can start
        // while one is awaited; this guard drops it instead of queuing it.
        if (_busy)
            return;

        _busy = true;
        UpdateState();

        try
        {
            // The action receives the lifetime token, so a teardown cancels the service call as
            // well as the Task.Run scheduling.
            await Task.Run(() => action(_lifetime.Token), _lifetime.Token).ConfigureAwait(true);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The view was torn down - the server round trip is abandoned.
        }
        catch (Exception exception) when (
            exception is DomainRuleViolationException || exception is MailboxNotConfiguredException)
        {
            // These domain exceptions carry a message meant for the user, so it is shown as it is
            // and not logged.
            UserMessages.ShowError(this, exception.Message);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Aktion in den Postfacheinstellungen fehlgeschlagen.");
            // Any other failure is logged, and the user sees one generic message.
            UserMessages.ShowError(this, "Die Aktion konnte nicht ausgeführt werden; es wurden keine Einstellungen geändert.");
        }
        finally
        {
            // Runs on success, failure and cancellation alike, so the buttons never stay disabled.
            _busy = false;
            UpdateState();
        }
    }

    /// <summary>
    /// Validation runs before anything is read or sent; an invalid form only shows the error
    /// markers.
    /// </summary>
    private async void OnSaveButtonClick(object? sender, EventArgs e)
    {
        if (!ValidateInputs())
            return;

        MailboxSettingsValues values = CurrentValues();
        // An empty box is passed to SaveAsync as an empty string; the hint label tells the user
        // that leaving it empty keeps the stored password.
        string password = _passwordTextBox.Text;

        // Asks only when no password is stored and none was typed; declining leaves the form
        // untouched.
        if (!_hasPassword && password.Length == 0
            && !UserMessages.Confirm(this, "Es ist noch kein Passwort hinterlegt. Ohne Passwort ist kein Abruf und kein Versand möglich. Trotzdem speichern?"))
        {
            return;
        }

        // Captured before the reload below, which overwrites _isConfigured.
        bool wasConfigured = _isConfigured;
        MailboxConfigurationChange? change = null;

        // A failed or cancelled save leaves change at null: the edits and the typed password stay
        // in the form for correction, and no reload overwrites them.
        await RunAsync(async token => change = await _settings.SaveAsync(values, password, token).ConfigureAwait(false)).ConfigureAwait(true);
        // RunAsync has already shown any error, so nothing more is reported here.
        if (change is null)
            return;

        // Clear the box immediately - a stored password is never re-shown.
        _passwordTextBox.Clear();
        // The reload refreshes both flags, so replace and test become available after a first
        // save.
        await LoadAsync().ConfigureAwait(true);

        // An Identity change on a mailbox that was already configured gives the warning; a first
        // save, which also reports Identity, or a Settings change gives plain success, and any
        // other value leaves the status as it was.
        switch (change)
        {
            case MailboxConfigurationChange.Identity when wasConfigured:
                UiStyler.ShowStatus(
                    _resultLabel,
                    StatusRole.Warning,
                    "Gespeichert. Hinweis: Das Postfach gilt als neue Quelle; der Abruf beginnt für dieses Postfach von vorn (bereits gespeicherte Nachrichten bleiben erhalten).");
                break;
            case MailboxConfigurationChange.Identity:
            case MailboxConfigurationChange.Settings:
                UiStyler.ShowStatus(_resultLabel, StatusRole.Success, "Gespeichert.");
                break;
        }
    }

    private async void OnTestButtonClick(object? sender, EventArgs e)
    {
        // The status is set before RunAsync, so the user sees progress while the buttons are
        // disabled.
        UiStyler.ShowStatus(_resultLabel, StatusRole.Information, "Verbindung wird getestet …");

        MailboxConnectionTestResult? result = null;
        // The lambda uses no form values, which matches the result text: the stored configuration
        // is tested, not unsaved edits.
        await RunAsync(async token => result = await _settings.TestConnectionAsync(token).ConfigureAwait(false)).ConfigureAwait(true);

        // A null result means the failure was already shown or the view was torn down; the
        // progress text is cleared.
        if (result is null)
        {
            UiStyler.ShowStatus(_resultLabel, StatusRole.Neutral, null);
            return;
        }

        // Separate lines per direction so a failure on either one is obvious.
        UiStyler.ShowStatus(
            _resultLabel,
            StatusRoles.For(result.Imap, result.Smtp),
            $"IMAP (Posteingang): {DisplayTexts.For(result.Imap)}{Environment.NewLine}" +
            $"SMTP (Versand): {DisplayTexts.For(result.Smtp)}{Environment.NewLine}" +
            "Es wurde keine Testnachricht versendet. Getestet wurde die gespeicherte Konfiguration.");
    }

    private async void OnReplacePasswordButtonClick(object? sender, EventArgs e)
    {
        string password = _passwordTextBox.Text;
        // An empty box is marked inline and no request is sent; the marker stays until the next
        // ValidateInputs clears it.
        if (password.Length == 0)
        {
            _errorProvider.SetError(_passwordTextBox, "Bitte das neue Passwort eingeben.");
            return;
        }

        // RunAsync swallows failures after showing them, so the success status follows only a
        // completed replacement.
        bool replaced = false;
        await RunAsync(async token =>
        {
            await _settings.ReplacePasswordAsync(password, token).ConfigureAwait(false);
            replaced = true;
        }).ConfigureAwait(true);

        // The box is cleared and the form reloaded whether or not the replacement succeeded.
        _passwordTextBox.Clear();
        await LoadAsync().ConfigureAwait(true);
        if (replaced)
            UiStyler.ShowStatus(_resultLabel, StatusRole.Success, "Passwort gespeichert.");
    }

    private async void OnRemovePasswordButtonClick(object? sender, EventArgs e)
    {
        // Removal always needs a confirmation; declining sends nothing.
        if (!UserMessages.Confirm(this, "Das hinterlegte Postfach-Passwort entfernen? Danach ist kein Abruf und kein Versand mehr möglich."))
            return;

        // As with replacement, the success text follows only a password that was removed.
        bool removed = false;
        // The service's result decides the status; when it returns false, the form is reloaded
        // with no success text.
        await RunAsync(async token => removed = await _settings.RemovePasswordAsync(token).ConfigureAwait(false)).ConfigureAwait(true);
        await LoadAsync().ConfigureAwait(true);
        if (removed)
            UiStyler.ShowStatus(_resultLabel, StatusRole.Success, "Passwort entfernt.");
    }

    /// <summary>
    /// These handlers are attached to SelectionChangeCommitted, which fires only on a user's
    /// choice, so the programmatic SelectSecurity calls in LoadAsync never move a loaded port.
    /// </summary>
    private void OnImapSecurityChanged(object? sender, EventArgs e) =>
        AdjustDefaultPort(_imapPortNumeric, SelectedSecurity(_imapSecurityComboBox), ImapImplicitTlsPort, ImapStartTlsPort);

    private void OnSmtpSecurityChanged(object? sender, EventArgs e) =>
        AdjustDefaultPort(_smtpPortNumeric, SelectedSecurity(_smtpSecurityComboBox), SmtpImplicitTlsPort, SmtpStartTlsPort);

    /// <summary>
    /// <para>
    /// Offers the matching default port when a security mode changes - but
    /// only while the current value is one of the two standard ports, so a
    /// deliberately chosen non-standard port (for instance an alternative
    /// submission port) survives every mode change.
    /// </para>
    /// <para>
    /// IMAP mapping: STARTTLS ⇒ 143, SSL/TLS ⇒ 993.
    /// </para>
    /// </summary>
    private static void AdjustDefaultPort(NumericUpDown port, MailSecurityMode mode, int implicitPort, int startTlsPort)
    {
        // For example, port 993 with STARTTLS chosen becomes 143, and 143 with SslOnConnect
        // becomes 993, while 1143 stays as it is; any mode other than SslOnConnect maps to the
        // STARTTLS port.
        if ((int)port.Value == implicitPort || (int)port.Value == startTlsPort)
            port.Value = mode == MailSecurityMode.SslOnConnect ? implicitPort : startTlsPort;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the container also disposes the ErrorProvider registered with it.
            components?.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Builds the screen layout in code (no Visual Studio designer file).
    /// </summary>
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        _contentPanel = new Panel();
        _mailboxGroupBox = new GroupBox();
        _layoutTable = new TableLayoutPanel();
        _emailLabel = new Label();
        _emailTextBox = new TextBox();
        _imapHostLabel = new Label();
        _imapHostTextBox = new TextBox();
        _imapPortLabel = new Label();
        _imapPortNumeric = new NumericUpDown();
        _imapSecurityLabel = new Label();
        _imapSecurityComboBox = new ComboBox();
        _smtpHostLabel = new Label();
        _smtpHostTextBox = new TextBox();
        _smtpPortLabel = new Label();
        _smtpPortNumeric = new NumericUpDown();
        _smtpSecurityLabel = new Label();
        _smtpSecurityComboBox = new ComboBox();
        _usernameLabel = new Label();
        _usernameTextBox = new TextBox();
        _passwordLabel = new Label();
        _passwordTextBox = new TextBox();
        _passwordStateLabel = new Label();
        _buttonPanel = new FlowLayoutPanel();
        _saveButton = new Button();
        _testButton = new Button();
        _replacePasswordButton = new Button();
        _removePasswordButton = new Button();
        _resultLabel = new Label();
        _noteLabel = new Label();
        _errorProvider = new ErrorProvider(components);
        _contentPanel.SuspendLayout();
        _mailboxGroupBox.SuspendLayout();
        _layoutTable.SuspendLayout();
        ((ISupportInitialize)_imapPortNumeric).BeginInit();
        ((ISupportInitialize)_smtpPortNumeric).BeginInit();
        _buttonPanel.SuspendLayout();
        ((ISupportInitialize)_errorProvider).BeginInit();
        SuspendLayout();
        // 
        // _contentPanel
        // 
        _contentPanel.AutoScroll = true;
        _contentPanel.Controls.Add(_mailboxGroupBox);
        _contentPanel.Dock = DockStyle.Fill;
        _contentPanel.Location = new Point(0, 0);
        _contentPanel.Name = "contentPanel";
        _contentPanel.Padding = new Padding(12);
        _contentPanel.Size = new Size(1000, 600);
        _contentPanel.TabIndex = 0;
        // 
        // _mailboxGroupBox
        // 
        _mailboxGroupBox.AutoSize = true;
        _mailboxGroupBox.Controls.Add(_layoutTable);
        _mailboxGroupBox.Location = new Point(12, 12);
        _mailboxGroupBox.Name = "mailboxGroupBox";
        _mailboxGroupBox.Padding = new Padding(12, 8, 12, 12);
        _mailboxGroupBox.Size = new Size(760, 520);
        _mailboxGroupBox.TabIndex = 0;
        _mailboxGroupBox.TabStop = false;
        _mailboxGroupBox.Text = "Forderungspostfach (E-Mail)";
        // 
        // _layoutTable
        // 
        _layoutTable.AutoSize = true;
        _layoutTable.ColumnCount = 2;
        _layoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _layoutTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520f));
        _layoutTable.Controls.Add(_emailLabel, 0, 0);
        _layoutTable.Controls.Add(_emailTextBox, 1, 0);
        _layoutTable.Controls.Add(_imapHostLabel, 0, 1);
        _layoutTable.Controls.Add(_imapHostTextBox, 1, 1);
        _layoutTable.Controls.Add(_imapPortLabel, 0, 2);
        _layoutTable.Controls.Add(_imapPortNumeric, 1, 2);
        _layoutTable.Controls.Add(_imapSecurityLabel, 0, 3);
        _layoutTable.Controls.Add(_imapSecurityComboBox, 1, 3);
        _layoutTable.Controls.Add(_smtpHostLabel, 0, 4);
        _layoutTable.Controls.Add(_smtpHostTextBox, 1, 4);
        _layoutTable.Controls.Add(_smtpPortLabel, 0, 5);
        _layoutTable.Controls.Add(_smtpPortNumeric, 1, 5);
        _layoutTable.Controls.Add(_smtpSecurityLabel, 0, 6);
        _layoutTable.Controls.Add(_smtpSecurityComboBox, 1, 6);
        _layoutTable.Controls.Add(_usernameLabel, 0, 7);
        _layoutTable.Controls.Add(_usernameTextBox, 1, 7);
        _layoutTable.Controls.Add(_passwordLabel, 0, 8);
        _layoutTable.Controls.Add(_passwordTextBox, 1, 8);
        _layoutTable.Controls.Add(_passwordStateLabel, 1, 9);
        _layoutTable.Controls.Add(_buttonPanel, 0, 10);
        _layoutTable.Controls.Add(_resultLabel, 0, 11);
        _layoutTable.Controls.Add(_noteLabel, 0, 12);
        _layoutTable.SetColumnSpan(_buttonPanel, 2);
        _layoutTable.SetColumnSpan(_resultLabel, 2);
        _layoutTable.SetColumnSpan(_noteLabel, 2);
        _layoutTable.Dock = DockStyle.Fill;
        _layoutTable.Location = new Point(12, 24);
        _layoutTable.Name = "layoutTable";
        _layoutTable.RowCount = 13;
        for (int i = 0; i < 13; i++)
        {
            _layoutTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        _layoutTable.Size = new Size(736, 484);
        _layoutTable.TabIndex = 0;
        // 
        // _emailLabel
        // 
        ConfigureLabel(_emailLabel, "E-Mail-&Adresse *");
        // 
        // _imapHostLabel
        // 
        ConfigureLabel(_imapHostLabel, "&IMAP-Server *");
        // 
        // _imapPortLabel
        // 
        ConfigureLabel(_imapPortLabel, "IMAP-Port *");
        // 
        // _imapSecurityLabel
        // 
        ConfigureLabel(_imapSecurityLabel, "IMAP-Verschlüsselung *");
        // 
        // _smtpHostLabel
        // 
        ConfigureLabel(_smtpHostLabel, "&SMTP-Server *");
        // 
        // _smtpPortLabel
        // 
        ConfigureLabel(_smtpPortLabel, "SMTP-Port *");
        // 
        // _smtpSecurityLabel
        // 
        ConfigureLabel(_smtpSecurityLabel, "SMTP-Verschlüsselung *");
        // 
        // _usernameLabel
        // 
        ConfigureLabel(_usernameLabel, "&Benutzername *");
        // 
        // _passwordLabel
        // 
        ConfigureLabel(_passwordLabel, "&Passwort");
        // 
        // _emailTextBox
        // 
        _emailTextBox.Dock = DockStyle.Fill;
        _emailTextBox.Margin = new Padding(3, 3, 24, 3);
        _emailTextBox.MaxLength = 320;
        _emailTextBox.Name = "emailTextBox";
        _emailTextBox.TabIndex = 1;
        // 
        // _imapHostTextBox
        // 
        _imapHostTextBox.Dock = DockStyle.Fill;
        _imapHostTextBox.Margin = new Padding(3, 3, 24, 3);
        _imapHostTextBox.MaxLength = 253;
        _imapHostTextBox.Name = "imapHostTextBox";
        _imapHostTextBox.TabIndex = 2;
        // 
        // _imapPortNumeric
        // 
        _imapPortNumeric.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
        _imapPortNumeric.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        _imapPortNumeric.Name = "imapPortNumeric";
        _imapPortNumeric.Size = new Size(100, 23);
        _imapPortNumeric.TabIndex = 3;
        _imapPortNumeric.Value = new decimal(new int[] { 993, 0, 0, 0 });
        // 
        // _imapSecurityComboBox
        // 
        _imapSecurityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _imapSecurityComboBox.Name = "imapSecurityComboBox";
        _imapSecurityComboBox.Size = new Size(220, 23);
        _imapSecurityComboBox.TabIndex = 4;
        _imapSecurityComboBox.SelectionChangeCommitted += OnImapSecurityChanged;
        // 
        // _smtpHostTextBox
        // 
        _smtpHostTextBox.Dock = DockStyle.Fill;
        _smtpHostTextBox.Margin = new Padding(3, 3, 24, 3);
        _smtpHostTextBox.MaxLength = 253;
        _smtpHostTextBox.Name = "smtpHostTextBox";
        _smtpHostTextBox.TabIndex = 5;
        // 
        // _smtpPortNumeric
        // 
        _smtpPortNumeric.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
        _smtpPortNumeric.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        _smtpPortNumeric.Name = "smtpPortNumeric";
        _smtpPortNumeric.Size = new Size(100, 23);
        _smtpPortNumeric.TabIndex = 6;
        _smtpPortNumeric.Value = new decimal(new int[] { 587, 0, 0, 0 });
        // 
        // _smtpSecurityComboBox
        // 
        _smtpSecurityComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _smtpSecurityComboBox.Name = "smtpSecurityComboBox";
        _smtpSecurityComboBox.Size = new Size(220, 23);
        _smtpSecurityComboBox.TabIndex = 7;
        _smtpSecurityComboBox.SelectionChangeCommitted += OnSmtpSecurityChanged;
        // 
        // _usernameTextBox
        // 
        _usernameTextBox.Dock = DockStyle.Fill;
        _usernameTextBox.Margin = new Padding(3, 3, 24, 3);
        _usernameTextBox.MaxLength = 320;
        _usernameTextBox.Name = "usernameTextBox";
        _usernameTextBox.TabIndex = 8;
        // 
        // _passwordTextBox
        // 
        _passwordTextBox.Dock = DockStyle.Fill;
        _passwordTextBox.Margin = new Padding(3, 3, 24, 3);
        _passwordTextBox.MaxLength = 1024;
        _passwordTextBox.Name = "passwordTextBox";
        _passwordTextBox.TabIndex = 9;
        _passwordTextBox.UseSystemPasswordChar = true;
        // 
        // _passwordStateLabel
        // 
        _passwordStateLabel.AutoSize = true;
        _passwordStateLabel.Margin = new Padding(3, 0, 3, 8);
        _passwordStateLabel.Name = "passwordStateLabel";
        // 
        // _buttonPanel
        // 
        _buttonPanel.AutoSize = true;
        _buttonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        _buttonPanel.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        _buttonPanel.WrapContents = false;
        _buttonPanel.Controls.Add(_saveButton);
        _buttonPanel.Controls.Add(_testButton);
        _buttonPanel.Controls.Add(_replacePasswordButton);
        _buttonPanel.Controls.Add(_removePasswordButton);
        _buttonPanel.Margin = new Padding(0, 8, 0, 8);
        _buttonPanel.Name = "buttonPanel";
        _buttonPanel.TabIndex = 10;
        // 
        // _saveButton
        // 
        ConfigureButton(_saveButton, "Spei&chern", 0);
        _saveButton.Click += OnSaveButtonClick;
        // 
        // _testButton
        // 
        ConfigureButton(_testButton, "Verbindung &testen", 1);
        _testButton.Click += OnTestButtonClick;
        // 
        // _replacePasswordButton
        // 
        ConfigureButton(_replacePasswordButton, "Passwort &ersetzen", 2);
        _replacePasswordButton.Click += OnReplacePasswordButtonClick;
        // 
        // _removePasswordButton
        // 
        ConfigureButton(_removePasswordButton, "Passwort ent&fernen", 3);
        _removePasswordButton.Click += OnRemovePasswordButtonClick;
        // 
        // _resultLabel
        // 
        _resultLabel.AutoSize = true;
        _resultLabel.MaximumSize = new Size(730, 0);
        _resultLabel.Margin = new Padding(3, 0, 3, 8);
        _resultLabel.Name = "resultLabel";
        _resultLabel.UseMnemonic = false;
        // 
        // _noteLabel
        // 
        _noteLabel.AutoSize = true;
        _noteLabel.MaximumSize = new Size(730, 0);
        _noteLabel.Name = "noteLabel";
        // 
        // _errorProvider
        // 
        _errorProvider.BlinkStyle = ErrorBlinkStyle.NeverBlink;
        _errorProvider.ContainerControl = this;
        // 
        // SettingsView
        // 
        AutoScaleDimensions = new SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Controls.Add(_contentPanel);
        Name = "SettingsView";
        Size = new Size(1000, 600);
        _contentPanel.ResumeLayout(false);
        _contentPanel.PerformLayout();
        _mailboxGroupBox.ResumeLayout(false);
        _mailboxGroupBox.PerformLayout();
        _layoutTable.ResumeLayout(false);
        _layoutTable.PerformLayout();
        ((ISupportInitialize)_imapPortNumeric).EndInit();
        ((ISupportInitialize)_smtpPortNumeric).EndInit();
        _buttonPanel.ResumeLayout(false);
        _buttonPanel.PerformLayout();
        ((ISupportInitialize)_errorProvider).EndInit();
        ResumeLayout(false);
    }

    /// <summary>
    /// The left anchor centres the label vertically in its auto-sized row, and an ampersand in the
    /// text marks the access key.
    /// </summary>
    private static void ConfigureLabel(Label label, string text)
    {
        label.Anchor = AnchorStyles.Left;
        label.AutoSize = true;
        label.Margin = new Padding(3, 6, 12, 6);
        label.Text = text;
    }

    /// <summary>
    /// The 140 by 32 minimum keeps short captions at a common size, and AutoSize grows a button for
    /// longer text.
    /// </summary>
    private static void ConfigureButton(Button button, string text, int tabIndex)
    {
        button.AutoSize = true;
        button.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        button.MinimumSize = new Size(140, 32);
        button.Margin = new Padding(0, 0, 8, 0);
        button.Padding = new Padding(10, 4, 10, 4);
        button.TabIndex = tabIndex;
        button.Text = text;
        button.UseVisualStyleBackColor = true;
    }

    /// <summary>A security-mode choice with its display text (never the raw enum name).</summary>
    private sealed record SecurityChoice(MailSecurityMode Mode)
    {
        /// <summary>
        /// The combo boxes display items through ToString, so this provides the visible text for
        /// each mode.
        /// </summary>
        public override string ToString() => DisplayTexts.For(Mode);
    }
}
