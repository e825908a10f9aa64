/*
 * Shows receivables key figures as caption and value label pairs in kpiTable, with a logo column
 * beside them. The constructor adds one row per Kpi, then the logo, and fills in the note text.
 * ActivateAsync and the refresh button both run ReloadAsync, which fetches a DashboardSummary off
 * the UI thread and hands it to ShowSummary to write formatted texts into the value labels. Each
 * load gets a token source linked to _lifetime and stored in _load, so a newer reload cancels an
 * older one and destroying the handle cancels all of them.
 */
using System.Globalization;
using System.Linq;
using Microsoft.Extensions.Logging;
using TorroLix.Application.Receivables;
using TorroLix.WinForms.Common;
using TorroLix.WinForms.Theming;

namespace TorroLix.WinForms.Views.Dashboard;

internal sealed partial class DashboardView : UserControl, IActivatableView
{
    private readonly DashboardService _service;
    private readonly ILogger<DashboardView> _logger;
    /// <summary>
    /// Filled by AddKpi; SetValue looks labels up here, so a Kpi with no AddKpi call would throw
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Kpi, Label> _values = new();
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Shared by every value label and disposed in OnHandleDestroyed once those labels are switched
    /// back to the control font.
    /// </summary>
    private readonly Font _valueFont;
    private readonly PictureBox _logo;
    /// <summary>
    /// Source of the newest load, or null when none runs; ReloadAsync compares against it to tell
    /// whether it is still the newest.
    /// </summary>
    private CancellationTokenSource? _load;

    private enum Kpi { OpenAmount, OverdueAmount, OpenCases, DueToday, ActivePromises, OverduePromises, Disputes, Reviews }

    public DashboardView(DashboardService service, ILogger<DashboardView> logger)
    {
        ArgumentNullException.ThrowIfNull(service);
        ArgumentNullException.ThrowIfNull(logger);

        _service = service;
        _logger = logger;
        InitializeComponent();
        // Created before the AddKpi calls, which assign it to each value label.
        _valueFont = new Font(Font.FontFamily, Font.Size * 1.2f, FontStyle.Bold);

        UiStyler.StyleActionBar(viewToolStrip);
        UiStyler.ApplyButton(refreshButton, ButtonRole.Secondary);
        UiStyler.ApplySecondaryText(noteLabel);

        // Each call appends a row, so the call order is the row order.
        AddKpi(Kpi.OpenAmount, "Gesamter offener Betrag");
        AddKpi(Kpi.OverdueAmount, "davon überfällig");
        AddKpi(Kpi.OpenCases, "Offene Vorgänge");
        AddKpi(Kpi.DueToday, "Heute zu bearbeiten");
        AddKpi(Kpi.ActivePromises, "Aktive Zahlungsversprechen");
        AddKpi(Kpi.OverduePromises, "Überfällige Zahlungsversprechen");
        AddKpi(Kpi.Disputes, "Aktive Streitfälle");
        AddKpi(Kpi.Reviews, "Offene Prüffälle");
        // Must follow all AddKpi calls: the logo's row span comes from RowCount, and SizeKpiLayout
        // sizes only labels already in _values.
        _logo = AddLogo();
        noteLabel.Text =
            "Offen = nicht bezahlte Rechnung (auch „fehlt im OP-Bestand“). " +
            "Überfällig = Fälligkeit überschritten (auch bei laufendem Zahlungsversprechen " +
            "oder in der Kulanz). Heute zu bearbeiten = Vorschlag mit heute fälliger Aktion. " +
            "Beträge verschiedener Währungen werden nicht addiert. Prüffälle = im letzten " +
            "vollständigen OP-Import nicht mehr enthalten oder abgeschlossen trotz offener Rechnung.";
    }

    /// <summary>
    /// The token is not passed on; a load stops only through a newer reload or _lifetime.
    /// </summary>
    public Task ActivateAsync(CancellationToken cancellationToken)
        => ReloadAsync();

    protected override void OnHandleDestroyed(EventArgs e)
    {
        // Skipped when the handle is merely recreated, because the control keeps living and still
        // needs its font and image.
        if (!RecreatingHandle)
        {
            _lifetime.Cancel();
            _load?.Cancel();
            // Labels are pointed back at the control font before _valueFont is disposed, so none
            // is left holding a disposed font.
            foreach (var value in _values.Values)
            {
                value.Font = Font;
            }
            _valueFont.Dispose();
            var logo = _logo.Image;
            _logo.Image = null;
            logo?.Dispose();
        }

        base.OnHandleDestroyed(e);
    }

    private async Task ReloadAsync()
    {
        // The older load's finally then finds _load replaced and leaves the button and cursor to
        // this load.
        _load?.Cancel();
        // Linked so that either a newer reload or handle destruction cancels it; the using
        // disposes it only after the finally block has run.
        using var current = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _load = current;
        var cancellationToken = current.Token;

        refreshButton.Enabled = false;
        asOfLabel.Text = "Wird geladen …";
        UseWaitCursor = true;
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the control updates below need.
            var summary = await Task.Run(() => _service.GetSummaryAsync(cancellationToken), cancellationToken)
                .ConfigureAwait(true);
            // The service may finish without observing the token; a superseded result is dropped
            // so it cannot overwrite newer values.
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            ShowSummary(summary);
        }
        catch (Exception exception) when (cancellationToken.IsCancellationRequested)
        {
            // Any exception raised once cancellation was requested counts as the cancel and leaves
            // the labels untouched.
            _logger.LogDebug(exception, "Laden des Dashboards abgebrochen.");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Das Dashboard konnte nicht geladen werden.");
            asOfLabel.Text = "Kennzahlen konnten nicht geladen werden.";
        }
        finally
        {
            // Example: clicks A then B; when A ends, _load is B, so A neither re-enables the
            // button nor clears the wait cursor while B still runs.
            if (ReferenceEquals(_load, current))
            {
                _load = null;
                refreshButton.Enabled = true;
                UseWaitCursor = false;
            }
        }
    }

    private void ShowSummary(DashboardSummary summary)
    {
        SetValue(Kpi.OpenAmount, Amounts(summary, c => c.OpenAmount));
        SetValue(Kpi.OverdueAmount, Amounts(summary, c => c.OverdueAmount));
        // Counts, unlike amounts, are summed across currencies.
        SetValue(Kpi.OpenCases, Count(summary.Currencies.Sum(c => c.OpenCount)));
        SetValue(Kpi.DueToday, Count(summary.DueTodayCount));
        SetValue(Kpi.ActivePromises, Count(summary.ActivePaymentPromises));
        SetValue(Kpi.OverduePromises, Count(summary.OverduePaymentPromises));
        SetValue(Kpi.Disputes, Count(summary.ActiveDisputes));
        // Example: 5 reviews, 2 closed with open amount gives "5 (davon 2 abgeschlossen trotz
        // offener Rechnung)"; with 0 only "5" is shown.
        SetValue(Kpi.Reviews, summary.ClosedWithOpenAmount == 0
            ? Count(summary.OpenReviews)
            : Count(summary.OpenReviews) + " (davon " + Count(summary.ClosedWithOpenAmount)
              + " abgeschlossen trotz offener Rechnung)");
        asOfLabel.Text = "Stand " + DisplayTexts.FormatDate(summary.Today);
    }

    /// <summary>
    /// Example: EUR 1234.5 and USD 99 give "1,234.50 EUR" and "99.00 USD" on separate lines under
    /// en-US; an empty currency list gives "Keine".
    /// </summary>
    private static string Amounts(DashboardSummary summary, Func<CurrencyTotals, decimal> amount)
        => summary.Currencies.Count == 0
            ? "Keine"
            : string.Join(Environment.NewLine, summary.Currencies.Select(c =>
                amount(c).ToString("N2", CultureInfo.CurrentCulture) + " " + c.Currency));

    private static string Count(int value) => value.ToString("N0", CultureInfo.CurrentCulture);

    private void AddKpi(Kpi kpi, string caption)
    {
        // RowCount starts at 0 from the designer, so the first Kpi lands in row 0.
        var row = kpiTable.RowCount;
        kpiTable.RowCount = row + 1;
        kpiTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        var caption_ = new Label
        {
            AutoSize = true,
            Margin = new Padding(3, 6, 24, 6),
            Text = caption,
        };
        // Gleiche Auszeichnung wie der Hinweistext unter der Kachel.
        UiStyler.ApplySecondaryText(caption_);
        kpiTable.Controls.Add(caption_, column: 0, row: row);

        // UseMnemonic is off so an ampersand in a value is shown as is rather than taken as an
        // access key.
        var label = new Label
        {
            AutoSize = true,
            Font = _valueFont,
            Margin = new Padding(3, 4, 3, 4),
            UseMnemonic = false,
            Text = "–",
        };
        kpiTable.Controls.Add(label, column: 1, row: row);
        _values[kpi] = label;
    }

    private PictureBox AddLogo()
    {
        // Replaces the designer's two column styles with caption, value and logo columns sized to
        // content, plus a 100 percent filler column that keeps them left-aligned.
        kpiTable.ColumnStyles.Clear();
        kpiTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        kpiTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        kpiTable.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        kpiTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        kpiTable.ColumnCount = 4;
        var logo = new PictureBox
        {
            Image = AppIcon.LoadLogo(),
            SizeMode = PictureBoxSizeMode.Zoom,
            Anchor = AnchorStyles.Top | AnchorStyles.Left,
            AccessibleName = "TorroLix-Logo",
            AccessibleRole = AccessibleRole.Graphic,
            TabStop = false,
            Visible = !UiStyler.IsHighContrast,
        };
        kpiTable.Controls.Add(logo, 2, 0);
        // Math.Max keeps the span at least 1 even if no rows were added.
        kpiTable.SetRowSpan(logo, Math.Max(kpiTable.RowCount, 1));
        SizeKpiLayout(logo);
        FontChanged += (_, _) => SizeKpiLayout(logo);
        // Mono's Windows Forms has no DpiChangedAfterParent; the event is joined only where it exists.
        typeof(Control).GetEvent("DpiChangedAfterParent")?.AddEventHandler(this, new EventHandler((_, _) => SizeKpiLayout(logo)));
        return logo;
    }

    /// <summary>Mindestbreiten der Kennzahlwerte, Logo-Größe und -Abstände folgen der Zeichenhöhe.</summary>
    private void SizeKpiLayout(PictureBox logo)
    {
        var textHeight = Font.Height;
        foreach (var value in _values.Values)
        {
            // Example: Font.Height 15 gives value labels a minimum width of 240 and a logo 165
            // high.
            value.MinimumSize = new Size(textHeight * 16, 0);
        }

        var logoSide = textHeight * 11;
        // Multiplying before dividing keeps the 600 to 504 width-to-height ratio in integer math:
        // 165 * 600 / 504 = 196.
        logo.Size = new Size(logoSide * 600 / 504, logoSide);
        logo.Margin = new Padding(textHeight * 2, textHeight / 2, 3, 3);
    }

    private void SetValue(Kpi kpi, string value)
        => _values[kpi].Text = value;

    /// <summary>
    /// Event handlers must return void; failures while loading are caught and logged inside
    /// ReloadAsync.
    /// </summary>
    private async void OnRefreshButtonClick(object sender, EventArgs e)
        => await ReloadAsync().ConfigureAwait(true);
}
