using Avalonia.Media;

namespace CyraVan.App.Theme;

/// <summary>This build's brand. The other brand's marks (<c>Arb*</c>) have no art in this build:
/// they are blank geometries of the right size, never shown while <see cref="IsObvidex"/> is false.</summary>
public static class Brand
{
    public static bool IsVelvavo => true;
    public static bool IsObvidex => false;
    /// <summary>The UI languages this build offers.</summary>
    public static readonly string[] Languages = { "pt", "es", "en", "sr" };

    public static Color ArbGreen { get; } = Color.Parse("#00FF78");
    public static Geometry ArbSymbol { get; } = Geometry.Parse("M0,0 M200,202.02");
    public static Geometry ArbWordmark { get; } = Geometry.Parse("M0,0 M900,202.02");
    public static Geometry ArbLogoSymbol { get; } = Geometry.Parse("M0,0 M200,202.02");
}

/// <summary>Window and tree icons, plain paths in a 24-unit box.</summary>
public static class WcIcons
{
    public static Geometry Close { get; } = Geometry.Parse("M5,5 L19,19 M19,5 L5,19 M6,4 L20,18 L18,20 L4,6 Z M18,4 L20,6 L6,20 L4,18 Z");
    public static Geometry Settings { get; } = Geometry.Parse(
        "M12,8 A4,4 0 1 0 12,16 A4,4 0 1 0 12,8 Z M10.5,2 H13.5 L14,5 L16.5,6.2 L19,4.5 L21,6.8 L19.3,9.2 L20,12 L22,12.6 V15.4 L19.8,16 L18.7,18.5 L20,21 L17.6,22.6 L15.4,20.8 L13.5,21.5 L13,24 H11 L10.5,21.5 L8.6,20.8 L6.4,22.6 L4,21 L5.3,18.5 L4.2,16 L2,15.4 V12.6 L4,12 L4.7,9.2 L3,6.8 L5,4.5 L7.5,6.2 L10,5 Z");
    public static Geometry Maximize { get; } = Geometry.Parse("M4,4 H20 V20 H4 Z M6,8 V18 H18 V8 Z");
    public static Geometry Restore { get; } = Geometry.Parse("M8,4 H20 V16 H18 V6 H8 Z M4,8 H16 V20 H4 Z M6,11 V18 H14 V11 Z");
    public static Geometry Folder { get; } = Geometry.Parse("M2,5 H9 L11,7 H22 V20 H2 Z");
    public static Geometry FolderOpen { get; } = Geometry.Parse("M2,5 H9 L11,7 H20 V10 H6 L2,20 Z M7,11 H24 L20,20 H3 Z");
}
