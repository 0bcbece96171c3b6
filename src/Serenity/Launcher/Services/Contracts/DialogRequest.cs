namespace Serenity.Launcher.Services.Contracts;

/// <summary>A confirm prompt: its copy, button texts and how it is themed.</summary>
public sealed record DialogRequest(
    string Title,
    string Message,
    string ConfirmText,
    string CancelText = "Cancel",
    bool Destructive = false,
    DialogTone Tone = DialogTone.Neutral,
    /// <summary>
    /// Registered <c>Icon.*</c> key. Left null, the header icon follows <see cref="EffectiveTone"/>
    /// through <see cref="IconKey"/>.
    /// </summary>
    string? Icon = null)
{
    /// <summary>Tone after <see cref="Destructive"/> overrides it. The single place modal theming reads from.</summary>
    public DialogTone EffectiveTone => Destructive ? DialogTone.Danger : Tone;

    /// <summary>
    /// Icon to render for the header. An explicit <see cref="Icon"/> wins; otherwise the icon follows
    /// <see cref="EffectiveTone"/>.
    /// </summary>
    public string IconKey => Icon ?? EffectiveTone switch
    {
        DialogTone.Success => "Icon.CheckmarkCircle",
        DialogTone.Warning => "Icon.Warning",
        DialogTone.Danger => "Icon.ErrorCircle",
        _ => "Icon.Info",
    };
}
