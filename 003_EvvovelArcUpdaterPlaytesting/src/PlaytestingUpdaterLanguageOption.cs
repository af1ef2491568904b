namespace Evvovel.Arc.Updater.Playtesting;

/// <summary>One selectable updater language; the ComboBox shows it through ToString.</summary>
public sealed record PlaytestingUpdaterLanguageOption(string Code, string DisplayName)
{
    public override string ToString() => DisplayName;
}
