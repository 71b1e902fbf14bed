namespace SelsaRa.App.Models;

/// <summary>
/// The published design of one virtual-remote button — where it sits on the bezel, what it's labelled, and which action it triggers.
/// Position and size are in design-canvas coordinates (the canvas scales as a unit); geometry stays in code.
/// </summary>
public record RemoteButtonSpec(string Id, double X, double Y, string Label, RemoteAction? Action = null, double Size = 150);
