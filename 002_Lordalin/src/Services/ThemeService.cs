namespace Lordalin.Services;

/// <summary>Colour themes of the console.</summary>
public static class ThemeService
{
    public enum Theme { Light, Dark }
}
