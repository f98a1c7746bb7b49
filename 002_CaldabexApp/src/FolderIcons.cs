using Avalonia.Media;
using Resources;

namespace Caldabex.App;

/// <summary>Folder icons for the folder tree, drawn from vector geometry rather than shipped as
/// image assets, and cached by kind.</summary>
public static class FolderIcons
{
    /// <summary>
    /// Icons are cached by kind string, so each distinct kind is drawn once and then reused. The
    /// dictionary has no lock, so it relies on being used from the UI thread only.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, IImage> Cache = [];

    /// <summary>An opaque color brush built from 8-bit RGB channels.</summary>
    private static IBrush Rgb(byte red, byte green, byte blue) =>
        new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.FromRgb(red, green, blue));

    /// <summary>A grey outline pen of unit thickness.</summary>
    private static readonly IPen Outline = new Avalonia.Media.Pen(Rgb(64, 64, 64));

    /// <summary>A geometry shape from an SVG-style <paramref name="path"/>, optionally outlined.</summary>
    private static GeometryDrawing Shape(string path, IBrush? fill, IPen? pen = null) =>
        new()
        {
            Geometry = Avalonia.Media.StreamGeometry.Parse(path),
            Brush = fill,
            Pen = pen,
        };

    /// <summary>Draws a transparent backing shape plus the given shapes into a drawing image.</summary>
    private static IImage Draw(params GeometryDrawing[] shapes)
    {
        // Every icon starts with a transparent backing shape. Its bounds set the drawing's size,
        // so icons whose visible shapes are smaller still come out the same size.
        var group = new DrawingGroup();

        group.Children.Add(Shape(StringTable.GetString140(), Avalonia.Media.Brushes.Transparent));

        foreach (var shape in shapes)
            group.Children.Add(shape);

        return new Avalonia.Media.DrawingImage(group);
    }

    /// <summary>Draws the icon for an icon <paramref name="kind"/>; unknown kinds get the plain folder.</summary>
    private static IImage CreateIcon(string kind) =>
        kind switch
        {
            _ when kind == StringTable.GetString141() => Draw(
                Shape(StringTable.GetString146(), Rgb(216, 196, 138), Outline),
                Shape(StringTable.GetString147(), Rgb(46, 155, 87), new Avalonia.Media.Pen(Rgb(27, 94, 52), 0.6))),

            _ when kind == StringTable.GetString142() => Draw(
                Shape(StringTable.GetString146(), Rgb(216, 196, 138), Outline),
                Shape(StringTable.GetString148(), Rgb(47, 111, 208), new Avalonia.Media.Pen(Rgb(28, 68, 134), 0.6))),

            _ when kind == StringTable.GetString143() => Draw(
                Shape(StringTable.GetString149(), Avalonia.Media.Brushes.White, Outline),
                Shape(StringTable.GetString150(), null, Outline),
                Shape(StringTable.GetString151(), Rgb(240, 168, 30), new Avalonia.Media.Pen(Rgb(138, 90, 0), 0.6))),

            _ when kind == StringTable.GetString144() => Draw(
                Shape(StringTable.GetString152(), Rgb(154, 154, 154), Outline),
                Shape(StringTable.GetString153(), Rgb(184, 184, 184), Outline),
                Shape(StringTable.GetString154(), Rgb(208, 208, 208), Outline),
                Shape(StringTable.GetString155(), null, new Avalonia.Media.Pen(Rgb(112, 112, 112), 0.8))),

            _ when kind == StringTable.GetString145() => Draw(
                Shape(StringTable.GetString156(), Avalonia.Media.Brushes.White, Outline),
                Shape(StringTable.GetString157(), null, Outline),
                Shape(StringTable.GetString158(), Rgb(47, 111, 208), new Avalonia.Media.Pen(Rgb(28, 68, 134), 0.6))),

            _ => Draw(
                Shape(StringTable.GetString159(), Rgb(226, 176, 58), Outline),
                Shape(StringTable.GetString160(), Rgb(246, 212, 110), Outline)),
        };

    /// <summary>A cached icon for the drawn <paramref name="kind"/>.</summary>
    private static IImage GetIcon(string kind) => Cache.TryGetValue(kind, out var icon) ? icon : Cache[kind] = CreateIcon(kind);

    /// <summary>The icon for an account.</summary>
    public static IImage Account => GetIcon(StringTable.GetString145());

    /// <summary>The drawn icon for a folder <paramref name="kind"/>; any other kind gets the plain
    /// folder icon.</summary>
    public static IImage For(Core.FolderKind kind) => GetIcon(kind switch
    {
        Core.FolderKind.Inbox => StringTable.GetString141(),
        Core.FolderKind.Drafts => StringTable.GetString142(),
        Core.FolderKind.Sent => StringTable.GetString143(),
        Core.FolderKind.Trash => StringTable.GetString144(),
        _ => StringTable.GetString161(),
    });
}
