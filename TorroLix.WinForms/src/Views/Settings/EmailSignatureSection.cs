/*
 * Manages e-mail signatures through EmailSignatureService as a WinForms control: a list on the
 * left, an editor on the right with name, text, default status and a live preview, and a row of
 * command buttons below. Picking a list item loads it into the editor through ShowSignature,
 * typing sets a dirty flag through OnEditorChanged, and UpdateState recomputes preview, status
 * text and which controls are enabled after every change. Each command captures the current values
 * on the UI thread and hands a write delegate to RunAsync, which runs it on the thread pool and
 * then rebuilds the list through LoadAsync, landing on the id the write returned. One
 * CancellationTokenSource, cancelled when the handle is really destroyed, covers every load and
 * write. The flags _updatingEditor and _suppressSelection keep programmatic text and selection
 * changes from counting as user edits or triggering the discard prompt.
 */
using Microsoft.Extensions.Logging;
using TorroLix.Application.Communications;
using TorroLix.Domain.Common;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Settings;

/// <summary>
/// Settings → Mail → "E-Mail-Signaturen". A master/detail view over the signatures: list,
/// create, rename and edit plain text, set or clear the default, and delete, all in one box.
/// Saving or deleting a signature changes no drafts and no already-sent mail. All I/O runs off
/// the UI thread; failures keep the content visible, leave the box usable and show an error.
/// </summary>
internal sealed class EmailSignatureSection : UserControl
{
	/// <summary>
	/// Sample body for the preview; PreviewOf also compares the composed result against it to tell
	/// whether anything was attached.
	/// </summary>
	private const string PreviewBody = "(Ihr Nachrichtentext)";
	/// <summary>
	/// Shared by ConfirmDiscardChanges and OnSelectionChanged so both prompts read the same.
	/// </summary>
	private const string DiscardQuestion =
		"Die Signatur hat ungespeicherte Änderungen. Änderungen verwerfen?";

	private readonly EmailSignatureService _signatures;
	private readonly ILogger<EmailSignatureSection> _logger;
	/// <summary>
	/// Its token goes to every Task.Run and service call; the cancellation catch blocks only
	/// swallow cancellations this source requested.
	/// </summary>
	private readonly CancellationTokenSource _lifetime = new();

	private readonly ListView _listView;
	private readonly TextBox _nameTextBox;
	private readonly TextBox _textTextBox;
	private readonly Label _defaultStateLabel;
	private readonly TextBox _previewTextBox;
	private readonly Button _newButton;
	private readonly Button _saveButton;
	private readonly Button _deleteButton;
	private readonly Button _setDefaultButton;
	private readonly Button _clearDefaultButton;
	private readonly Label _resultLabel;

	/// <summary>
	/// Last loaded list; UpdateState reads it to tell whether any default exists. It starts empty
	/// so the constructor's first UpdateState works before any load.
	/// </summary>
	private IReadOnlyList<EmailSignatureView> _items = Array.Empty<EmailSignatureView>();
	/// <summary>
	/// Signature shown in the editor; null means a new, unsaved one. Its Id and Revision are what
	/// update and delete send.
	/// </summary>
	private EmailSignatureView? _selected;
	/// <summary>
	/// Set only by user typing; cleared by ShowSignature, by a successful write and by the
	/// concurrent-change branch of RunAsync.
	/// </summary>
	private bool _dirty;
	/// <summary>
	/// True while RunAsync runs a write; UpdateState then disables every input.
	/// </summary>
	private bool _busy;
	/// <summary>
	/// Set while ShowSignature assigns the text boxes so the TextChanged handlers do not mark the
	/// editor dirty.
	/// </summary>
	private bool _updatingEditor;
	/// <summary>
	/// Set around programmatic selection changes so OnSelectionChanged ignores them and never
	/// prompts.
	/// </summary>
	private bool _suppressSelection;

	public EmailSignatureSection(EmailSignatureService signatures, ILogger<EmailSignatureSection> logger)
	{
		ArgumentNullException.ThrowIfNull(signatures);
		ArgumentNullException.ThrowIfNull(logger);
		_signatures = signatures;
		_logger = logger;

		_listView = new ListView
		{
			View = View.Details,
			FullRowSelect = true,
			HideSelection = false,
			MultiSelect = false,
			Size = new Size(300, 300),
			AccessibleName = "E-Mail-Signaturen",
			TabIndex = 0
		};
		// MaxLength limits only what the user types; assigning Text in ShowSignature is not cut.
		_nameTextBox = new TextBox { Anchor = AnchorStyles.Left | AnchorStyles.Right, MaxLength = 80, AccessibleName = "Name der Signatur", TabIndex = 1 };
		_textTextBox = new TextBox
		{
			Anchor = AnchorStyles.Left | AnchorStyles.Right,
			Multiline = true,
			AcceptsReturn = true,
			ScrollBars = ScrollBars.Vertical,
			Height = 110,
			MaxLength = 2000,
			AccessibleName = "Signaturtext",
			TabIndex = 2
		};
		// UseMnemonic false so an ampersand in status text is shown literally instead of being
		// taken as an access key.
		_defaultStateLabel = new Label { AutoSize = true, MaximumSize = new Size(300, 0), Anchor = AnchorStyles.Left, UseMnemonic = false };
		_previewTextBox = new TextBox
		{
			Anchor = AnchorStyles.Left | AnchorStyles.Right,
			Multiline = true,
			ReadOnly = true,
			ScrollBars = ScrollBars.Vertical,
			Height = 110,
			AccessibleName = "Vorschau der Signatur",
			TabIndex = 3
		};
		// The ampersands give Alt access keys u, p, l, d and t; the editor labels in BuildLayout
		// use m and g, so no letter repeats.
		_newButton = new Button { AutoSize = true, MinimumSize = new Size(110, 30), Text = "Ne&ue Signatur", TabIndex = 4 };
		_saveButton = new Button { AutoSize = true, MinimumSize = new Size(110, 30), Text = "Signatur s&peichern", TabIndex = 5 };
		_deleteButton = new Button { AutoSize = true, MinimumSize = new Size(110, 30), Text = "Signatur &löschen", TabIndex = 6 };
		_setDefaultButton = new Button { AutoSize = true, MinimumSize = new Size(110, 30), Text = "Als Standar&d festlegen", TabIndex = 7 };
		_clearDefaultButton = new Button { AutoSize = true, MinimumSize = new Size(110, 30), Text = "Standard en&tfernen", TabIndex = 8 };
		_resultLabel = new Label { AutoSize = true, MaximumSize = new Size(720, 0), Margin = new Padding(3, 6, 3, 3), UseMnemonic = false };

		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		BuildLayout();
		UiStyler.ApplyButton(_newButton, ButtonRole.Secondary);
		UiStyler.ApplyButton(_saveButton, ButtonRole.Primary);
		UiStyler.ApplyButton(_deleteButton, ButtonRole.Danger);
		UiStyler.ApplyButton(_setDefaultButton, ButtonRole.Primary);
		UiStyler.ApplyButton(_clearDefaultButton, ButtonRole.Secondary);
		UiStyler.ApplySecondaryText(_defaultStateLabel);

		_listView.Columns.Add("Name", 200);
		_listView.Columns.Add("Standard", 90);
		_listView.SelectedIndexChanged += OnSelectionChanged;
		// Both text boxes feed OnEditorChanged, so the preview follows every keystroke in either
		// box.
		_nameTextBox.TextChanged += (_, _) => OnEditorChanged();
		_textTextBox.TextChanged += (_, _) => OnEditorChanged();
		_newButton.Click += OnNewClick;
		_saveButton.Click += OnSaveClick;
		_deleteButton.Click += OnDeleteClick;
		_setDefaultButton.Click += OnSetDefaultClick;
		_clearDefaultButton.Click += OnClearDefaultClick;

		// Start as a new-signature editor; the initial load selects the first signature.
		ShowSignature(null);
	}

	/// <summary>
	/// Mirrors _dirty, which ConfirmDiscardChanges also checks before prompting.
	/// </summary>
	public bool HasUnsavedChanges => _dirty;

	/// <summary>Asks before discarding an unsaved editor edit; true when it is safe to leave.</summary>
	public bool ConfirmDiscardChanges()
	{
		if (!_dirty)
		{
			return true;
		}
		if (!UserMessages.Confirm(this, DiscardQuestion))
		{
			return false;
		}
		// Reverting to _selected clears _dirty and removes the discarded text; for a new signature
		// it resets the boxes to empty.
		ShowSignature(_selected);
		return true;
	}

	/// <summary>
	/// Reloads the signature list off the UI thread. Pass an <paramref name="selectId"/> to land
	/// on that signature right after having created it.
	/// </summary>
	public async Task LoadAsync(Guid? selectId = null)
	{
		try
		{
			// A requested id wins over the current one. After a delete RunAsync passes null, so
			// keep is the deleted id, nothing matches, and the first item (or none) is chosen.
			Guid? keep = selectId ?? _selected?.Id;
			// ConfigureAwait(true) resumes on the UI thread, which the list and editor updates
			// below require.
			var items = await Task.Run(() => _signatures.GetAllAsync(_lifetime.Token), _lifetime.Token)
				.ConfigureAwait(true);
			_items = items;
			// Clearing and refilling the items and setting Selected would otherwise raise
			// SelectedIndexChanged and could show the discard prompt.
			_suppressSelection = true;
			_listView.BeginUpdate();
			_listView.Items.Clear();
			foreach (var signature in _items)
			{
				_listView.Items.Add(new ListViewItem(new[]
				{
					signature.Name,
					signature.IsDefault ? "Standard" : string.Empty
				}) { Tag = signature });
			}
			_listView.EndUpdate();
			// Falls back to the first item; on an empty list keepItem is null and the editor
			// switches to a new signature.
			var keepItem = _listView.Items.Cast<ListViewItem>()
				.FirstOrDefault(i => keep.HasValue && ((EmailSignatureView)i.Tag!).Id == keep.Value)
				?? _listView.Items.Cast<ListViewItem>().FirstOrDefault();
			if (keepItem is not null)
			{
				keepItem.Selected = true;
				keepItem.Focused = true;
			}
			_suppressSelection = false;
			// Replaces _selected with the freshly loaded instance, so the next update or delete
			// sends its current Revision.
			ShowSignature(keepItem?.Tag as EmailSignatureView);
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
			// Window closed while loading.
		}
		catch (Exception ex)
		{
			// Resets the flag in case the failure came during the rebuild, so later clicks in the
			// list are handled again.
			_suppressSelection = false;
			_logger.LogError(ex, "E-Mail-Signaturen konnten nicht geladen werden.");
			UiStyler.ShowStatus(_resultLabel, StatusRole.Error,
				"Die E-Mail-Signaturen konnten nicht geladen werden.");
		}
	}

	protected override void OnHandleDestroyed(EventArgs e)
	{
		// RecreatingHandle is true when WinForms rebuilds the handle while the control lives on;
		// only real destruction cancels pending work.
		if (!RecreatingHandle)
		{
			_lifetime.Cancel();
		}
		base.OnHandleDestroyed(e);
	}

	/// <summary>
	/// The signature rendered as <see cref="DraftSignatureComposer.Start"/> attaches it to a
	/// sample body; when nothing is attached a placeholder text is shown instead.
	/// </summary>
	private static string PreviewOf(string? text)
	{
		// The preview opens no paragraph and compares against the bare body: if
		// composing returned the body unchanged, nothing was attached and a placeholder is shown.
		// Line feeds become Environment.NewLine because a TextBox only breaks lines on CR LF.
		string composed = new DraftSignatureComposer().Start(PreviewBody, text, openParagraph: false);
		// Ordinal comparison: only an exact match with the sample body shows "(Kein
		// Signaturtext)".
		return !string.Equals(composed, PreviewBody, StringComparison.Ordinal)
			? composed.Replace("\n", Environment.NewLine, StringComparison.Ordinal)
			: "(Kein Signaturtext)";
	}

	private void BuildLayout()
	{
		var box = new GroupBox
		{
			AutoSize = true,
			AutoSizeMode = AutoSizeMode.GrowAndShrink,
			Padding = new Padding(12, 8, 12, 12),
			Text = "E-Mail-Signaturen",
			MinimumSize = new Size(760, 0)
		};
		// Two columns: a fixed 320 for the 300-wide list, the rest for the editor.
		var stack = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Dock = DockStyle.Fill };
		stack.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 320F));
		stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		var description = new Label
		{
			AutoSize = true,
			MaximumSize = new Size(720, 0),
			Margin = new Padding(3, 0, 3, 8),
			Text = "Signaturen sind reiner Text (kein HTML, keine Bilder, keine Platzhalter). Beim Verfassen einer "
				+ "E-Mail wird die Standardsignatur vorausgewählt und sichtbar an den Text angehängt; dort kann "
				+ "eine andere oder keine Signatur gewählt werden. Tipp: Grußformel (z. B. „Mit freundlichen Grüßen“) "
				+ "und Absenderangaben in die Signatur aufnehmen – Vorlagen und AI-Antwortentwürfe enden ohne Grußformel. "
				+ "Änderungen wirken nur auf neue E-Mails; vorhandene Entwürfe und gesendete Nachrichten bleiben unverändert."
		};
		var editor = new TableLayoutPanel
		{
			AutoSize = true,
			ColumnCount = 2,
			Dock = DockStyle.Fill,
			Margin = new Padding(6, 0, 0, 0)
		};
		editor.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110F));
		editor.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
		// Editor grid rows: name, text, default status, preview; the label column is fixed at 110.
		editor.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Na&me *" }, 0, 0);
		editor.Controls.Add(_nameTextBox, 1, 0);
		editor.Controls.Add(new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 0), Text = "Si&gnaturtext *" }, 0, 1);
		editor.Controls.Add(_textTextBox, 1, 1);
		editor.Controls.Add(new Label { AutoSize = true, Anchor = AnchorStyles.Left, Text = "Standard" }, 0, 2);
		editor.Controls.Add(_defaultStateLabel, 1, 2);
		editor.Controls.Add(new Label { AutoSize = true, Margin = new Padding(3, 6, 3, 0), Text = "Vorschau" }, 0, 3);
		editor.Controls.Add(_previewTextBox, 1, 3);
		for (int i = 0; i < 4; i++)
		{
			editor.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		}
		editor.RowCount = 4;

		var buttons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 6, 0, 0) };
		buttons.Controls.AddRange(new Control[] { _newButton, _saveButton, _deleteButton, _setDefaultButton, _clearDefaultButton });

		// Outer rows: description across both columns, then list beside editor, then buttons, then
		// the result label, each spanning where set.
		stack.Controls.Add(description, 0, 0);
		stack.SetColumnSpan(description, 2);
		stack.Controls.Add(_listView, 0, 1);
		stack.Controls.Add(editor, 1, 1);
		stack.Controls.Add(buttons, 0, 2);
		stack.SetColumnSpan(buttons, 2);
		stack.Controls.Add(_resultLabel, 0, 3);
		stack.SetColumnSpan(_resultLabel, 2);
		// AutoSize rows so each row grows to its content inside the auto-sized group box.
		for (int i = 0; i < 4; i++)
		{
			stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
		}
		stack.RowCount = 4;

		box.Controls.Add(stack);
		Controls.Add(box);
	}

	// --- Editor state ---------------------------------------------------

	/// <summary>
	/// Shows a signature in the editor — <paramref name="signature"/> null switches to a new,
	/// unsaved signature. Clears the dirty flag.
	/// </summary>
	private void ShowSignature(EmailSignatureView? signature)
	{
		// Each Text assignment below raises TextChanged; without this flag merely showing a
		// signature would make it dirty.
		_updatingEditor = true;
		_selected = signature;
		_nameTextBox.Text = signature?.Name ?? string.Empty;
		// Stored line feeds become CR LF so the multiline TextBox shows the breaks.
		_textTextBox.Text = (signature?.Text ?? string.Empty).Replace("\n", Environment.NewLine, StringComparison.Ordinal);
		_updatingEditor = false;
		// Cleared after both assignments; UpdateState runs again because the handler calls made
		// during assignment saw the half-updated state.
		_dirty = false;
		UpdateState();
	}

	private void OnEditorChanged()
	{
		if (!_updatingEditor)
		{
			_dirty = true;
		}
		// Runs even for programmatic changes so the preview stays in step with the text box.
		UpdateState();
	}

	private void UpdateState()
	{
		_previewTextBox.Text = PreviewOf(_textTextBox.Text);
		bool anyDefault = _items.Any(s => s.IsDefault);
		// Three states: no selection means a new signature, otherwise "Ja" for the default, and a
		// longer "Nein" notice when no signature at all is default.
		_defaultStateLabel.Text = _selected is null
			? "Neue Signatur – noch nicht gespeichert."
			: _selected.IsDefault
				? "Ja – wird bei neuen E-Mails vorausgewählt."
				: !anyDefault ? "Nein – derzeit gibt es keine Standardsignatur." : "Nein";
		_listView.Enabled = !_busy;
		_nameTextBox.Enabled = !_busy;
		_textTextBox.Enabled = !_busy;
		_newButton.Enabled = !_busy;
		// Save needs an edit; a new empty editor is not dirty, so it cannot be saved until the
		// user types.
		_saveButton.Enabled = !_busy && _dirty;
		_deleteButton.Enabled = !_busy && _selected is not null;
		// Set and clear act on the stored signature, not the typed edits, so both need a clean
		// editor and the matching IsDefault state.
		_setDefaultButton.Enabled = !_busy && !_dirty && _selected is { IsDefault: false };
		_clearDefaultButton.Enabled = !_busy && !_dirty && _selected is { IsDefault: true };
		UseWaitCursor = _busy;
	}

	private void OnSelectionChanged(object? sender, EventArgs e)
	{
		// A ListView raises the event with no selection while moving from one item to another;
		// ignoring it keeps the editor content.
		if (_suppressSelection || _listView.SelectedItems.Count == 0)
		{
			return;
		}

		var newSelection = (EmailSignatureView)_listView.SelectedItems[0].Tag!;
		// Reselecting the shown signature does nothing, so no prompt appears for it.
		if (newSelection.Id == _selected?.Id)
		{
			return;
		}

		if (_dirty && !UserMessages.Confirm(this, DiscardQuestion))
		{
			// The user kept the edit, so the highlight moves back to the signature still in the
			// editor.
			RestoreSelection();
			return;
		}

		ShowSignature(newSelection);
	}

	private void RestoreSelection()
	{
		_suppressSelection = true;
		foreach (ListViewItem item in _listView.Items)
		{
			// Highlights only the item whose Id matches; with _selected null every item ends up
			// deselected.
			item.Selected = ((EmailSignatureView)item.Tag!).Id == _selected?.Id;
		}
		_suppressSelection = false;
	}

	// --- Commands ---------------------------------------------------------

	private void OnNewClick(object? sender, EventArgs e)
	{
		// Returns true at once when nothing is dirty, so a clean editor switches without a prompt.
		if (!ConfirmDiscardChanges())
		{
			return;
		}
		_suppressSelection = true;
		_listView.SelectedItems.Clear();
		_suppressSelection = false;
		ShowSignature(null);
		// A null message clears any earlier result text.
		UiStyler.ShowStatus(_resultLabel, StatusRole.Neutral, null);
		_nameTextBox.Focus();
	}

	private async void OnSaveClick(object? sender, EventArgs e)
	{
		// Values are read here on the UI thread; the delegate runs on the thread pool, where the
		// controls must not be touched.
		string name = _nameTextBox.Text;
		string? text = _textTextBox.Text;
		var selected = _selected;
		await RunAsync(async token =>
		{
			// With no selection the write creates a signature and returns its new id, so the
			// reload lands on it.
			if (selected is null)
			{
				var id = await _signatures.CreateAsync(name, text, token).ConfigureAwait(false);
				return (id, "Signatur angelegt.");
			}
			// Sends the Revision captured when the signature was loaded into the editor.
			await _signatures.UpdateAsync(selected.Id, selected.Revision, name, text, token).ConfigureAwait(false);
			return (selected.Id, "Signatur gespeichert. Vorhandene Entwürfe und gesendete Nachrichten bleiben unverändert.");
		}).ConfigureAwait(true);
	}

	private async void OnDeleteClick(object? sender, EventArgs e)
	{
		var selected = _selected;
		if (selected is null)
		{
			return;
		}
		// The default signature gets an extra sentence saying the default will be removed.
		string confirmation = selected.IsDefault
			? $"Die Signatur „{selected.Name}“ löschen? Die Standardsignatur wird entfernt. Vorhandene Entwürfe und bereits gesendete Nachrichten bleiben unverändert."
			: $"Die Signatur „{selected.Name}“ löschen? Vorhandene Entwürfe und bereits gesendete Nachrichten bleiben unverändert.";
		if (!UserMessages.Confirm(this, confirmation))
		{
			return;
		}
		await RunAsync(async token =>
		{
			await _signatures.DeleteAsync(selected.Id, selected.Revision, token).ConfigureAwait(false);
			// No id is returned, so LoadAsync falls back as traced there.
			return (null, selected.IsDefault
				? "Signatur gelöscht. Es ist keine Standardsignatur mehr festgelegt."
				: "Signatur gelöscht.");
		}).ConfigureAwait(true);
	}

	private async void OnSetDefaultClick(object? sender, EventArgs e)
	{
		var selected = _selected;
		if (selected is null)
		{
			return;
		}
		await RunAsync(async token =>
		{
			await _signatures.SetDefaultAsync(selected.Id, token).ConfigureAwait(false);
			// The Guid? cast makes the tuple match the delegate's return type, since a plain Guid
			// would not convert inside the lambda.
			return ((Guid?)selected.Id, $"„{selected.Name}“ ist jetzt die Standardsignatur.");
		}).ConfigureAwait(true);
	}

	private async void OnClearDefaultClick(object? sender, EventArgs e)
	{
		var selected = _selected;
		if (selected is null)
		{
			return;
		}
		await RunAsync(async token =>
		{
			await _signatures.ClearDefaultAsync(selected.Id, token).ConfigureAwait(false);
			return ((Guid?)selected.Id, "Es ist keine Standardsignatur mehr festgelegt; neue E-Mails beginnen ohne Signatur.");
		}).ConfigureAwait(true);
	}

	/// <summary>
	/// Runs a write off the UI thread, then reloads the list (landing on the resulting
	/// signature) and reports the result. Every failure path leaves the box usable with an
	/// error message; a concurrently modified signature is reloaded with the notice.
	/// </summary>
	private async Task RunAsync(Func<CancellationToken, Task<(Guid? Result, string Message)>> action)
	{
		// Set before the first await so inputs are disabled and no second command or selection can
		// start meanwhile.
		_busy = true;
		UpdateState();
		try
		{
			var (resultId, message) = await Task.Run(() => action(_lifetime.Token), _lifetime.Token)
				.ConfigureAwait(true);
			_dirty = false;
			// Cleared before the reload so ShowSignature's UpdateState re-enables the controls.
			_busy = false;
			await LoadAsync(resultId).ConfigureAwait(true);
			// Shown after the reload so the success text sits under the refreshed list.
			UiStyler.ShowStatus(_resultLabel, StatusRole.Success, message);
		}
		catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
		{
			// Window closed mid-action.
		}
		catch (Exception ex) when (ex is DomainRuleViolationException or EmailSignatureNameTakenException)
		{
			// Domain/name rejections: the change was not saved; the editor keeps its data so the
			// user can fix the values.
			_busy = false;
			// _dirty stays set, so the editor keeps the user's values and Save stays enabled for a
			// retry.
			UserMessages.ShowError(this, "Es wurde nichts gespeichert: " + ex.Message);
		}
		catch (EmailSignatureChangedException ex)
		{
			_busy = false;
			// Cleared first so the reload below replaces the edit with the stored version without
			// asking.
			_dirty = false;
			UserMessages.ShowError(this, ex.Message);
			// No argument, so the reload stays on the id of the signature still in the editor.
			await LoadAsync().ConfigureAwait(true);
		}
		catch (Exception ex)
		{
			_busy = false;
			_logger.LogError(ex, "E-Mail-Signatur konnte nicht gespeichert werden.");
			UserMessages.ShowError(this, "Die Signatur konnte nicht gespeichert werden; es wurde nichts geändert.");
		}
		finally
		{
			// Runs on every path, including cancellation, so the busy state never sticks and
			// enablement is recomputed.
			_busy = false;
			UpdateState();
		}
	}
}
