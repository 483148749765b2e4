namespace NorlaRo;

/// <summary>Which part of the Settings window to show.</summary>
public enum TabTarget
{
    Settings,
    Activity,
}
