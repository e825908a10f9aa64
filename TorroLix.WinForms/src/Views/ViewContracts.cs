namespace TorroLix.WinForms.Views;

/// <summary>Ein Bereich, der seine Daten beim Anzeigen selbst (neu) lädt.</summary>
internal interface IActivatableView
{
    Task ActivateAsync(CancellationToken cancellationToken);
}

/// <summary>Ein Bereich mit Eingaben, die beim Verlassen verloren gingen.</summary>
internal interface IUnsavedChangesView
{
    /// <summary>Fragt bei ungespeicherten Änderungen nach; <see langword="true"/>, wenn der Bereich verlassen werden darf.</summary>
    bool ConfirmLeave();
}
