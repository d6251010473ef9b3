/*
 * Draws one outline icon chosen by Kind, taking its stroke path strings from a static table and
 * stroking them with the Foreground brush. Kind and StrokeThickness carry AffectsRender metadata,
 * so setting either makes WPF call OnRender again. OnRender scales the 24x24 path coordinates
 * uniformly into the control's actual size, centers them, and strokes each path with no fill. The
 * control has no template or children, so everything it shows comes from OnRender.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RenvaLia.Launcher.UI.Controls;

/// <summary>
/// Outline icon (24x24 stroke canvas) from the Tabler icon set, drawn with a rounded stroke pen.
/// </summary>
public sealed class TablerIcon : Control
{
    /// <summary>
    /// Home is drawn when Kind is never set.
    /// </summary>
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind),
        typeof(TablerIconKind),
        typeof(TablerIcon),
        new FrameworkPropertyMetadata(
            TablerIconKind.Home,
            FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Stroke width in control units, default 2; OnRender converts it to canvas units so the line
    /// keeps this width at any icon size.
    /// </summary>
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness),
        typeof(double),
        typeof(TablerIcon),
        new FrameworkPropertyMetadata(
            2d,
            FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Maps each icon kind to its path data in the 24x24 canvas.
    /// </summary>
    private static readonly IReadOnlyDictionary<TablerIconKind, string[]> IconPaths = new Dictionary<TablerIconKind, string[]>
    {
        [TablerIconKind.X] = ["M18,6 L6,18", "M6,6 L18,18"],
        [TablerIconKind.ChevronCompactDown] = ["M4,11 L12,14 L20,11"],
        [TablerIconKind.Login] = ["M9,8 V6 A2,2 0 0 1 11,4 H18 A2,2 0 0 1 20,6 V18 A2,2 0 0 1 18,20 H11 A2,2 0 0 1 9,18 V16", "M3,12 H16 L13,9", "M13,15 L16,12"],
        [TablerIconKind.Logout] = ["M10,8 V6 A2,2 0 0 1 12,4 H19 A2,2 0 0 1 21,6 V18 A2,2 0 0 1 19,20 H12 A2,2 0 0 1 10,18 V16", "M15,12 H3 L6,9", "M6,15 L3,12"],
        [TablerIconKind.PlugConnected] = ["M7,12 L12,17 L10.5,18.5 A3.536,3.536 0 1 1 5.5,13.5 Z", "M17,12 L12,7 L13.5,5.5 A3.536,3.536 0 1 1 18.5,10.5 Z", "M3,21 L5.5,18.5", "M18.5,5.5 L21,3", "M10,11 L8,13", "M13,14 L11,16"],
        [TablerIconKind.PlugDisconnected] = ["M20,16 L16,20", "M7,12 L12,17 L10.5,18.5 A3.536,3.536 0 1 1 5.5,13.5 Z", "M17,12 L12,7 L13.5,5.5 A3.536,3.536 0 1 1 18.5,10.5 Z", "M3,21 L5.5,18.5", "M18.5,5.5 L21,3", "M10,11 L8,13", "M13,14 L11,16", "M16,16 L20,20"],
        [TablerIconKind.Gamepad] = ["M12,5 H15.5 A5,5 0 0 1 15.5,15 H10 L5.985,19.227 A2.3,2.3 0 0 1 2.062,17.192 L3.696,9.019 A5,5 0 0 1 8.6,5 Z", "M14,15 L18.07,19.284 A2.3,2.3 0 0 0 21.995,17.261 L20.395,9.029", "M8,9 V11", "M7,10 H9", "M14,10 H16"],
        [TablerIconKind.Download] = ["M4,17 V19 A2,2 0 0 0 6,21 H18 A2,2 0 0 0 20,19 V17", "M7,11 L12,16 L17,11", "M12,4 V16"],
        [TablerIconKind.ShieldLock] = ["M12,3 A12,12 0 0 0 20.5,6 A12,12 0 0 1 12,21 A12,12 0 0 1 3.5,6 A12,12 0 0 0 12,3", "M11,11 A1,1 0 1 0 13,11 A1,1 0 1 0 11,11", "M12,12 V14.5"],
        [TablerIconKind.Home] = ["M5,12 H3 L12,3 L21,12 H19", "M5,12 V19 A2,2 0 0 0 7,21 H17 A2,2 0 0 0 19,19 V12", "M9,21 V15 A2,2 0 0 1 11,13 H13 A2,2 0 0 1 15,15 V21"],
        [TablerIconKind.Server] = ["M3,7 A3,3 0 0 1 6,4 H18 A3,3 0 0 1 21,7 V9 A3,3 0 0 1 18,12 H6 A3,3 0 0 1 3,9 Z", "M3,15 A3,3 0 0 1 6,12 H18 A3,3 0 0 1 21,15 V17 A3,3 0 0 1 18,20 H6 A3,3 0 0 1 3,17 Z"],
        [TablerIconKind.User] = ["M8,7 A4,4 0 1 0 16,7 A4,4 0 1 0 8,7", "M6,21 V19 A4,4 0 0 1 10,15 H14 A4,4 0 0 1 18,19 V21"],
        [TablerIconKind.WorldWww] = ["M19.5,7 A9,9 0 0 0 12,3 A8.991,8.991 0 0 0 4.516,7", "M11.5,3 A16.989,16.989 0 0 0 9.674,7", "M12.5,3 A16.989,16.989 0 0 1 14.328,7", "M19.5,17 A9,9 0 0 1 12,21 A8.991,8.991 0 0 1 4.516,17", "M11.5,21 A16.989,16.989 0 0 1 9.674,17", "M12.5,21 A16.989,16.989 0 0 0 14.328,17", "M2,10 L3,14 L4.5,10 L6,14 L7,10", "M17,10 L18,14 L19.5,10 L21,14 L22,10", "M9.5,10 L10.5,14 L12,10 L13.5,14 L14.5,10"],
        [TablerIconKind.BrandDiscord] = ["M8,12 A1,1 0 1 0 10,12 A1,1 0 1 0 8,12", "M14,12 A1,1 0 1 0 16,12 A1,1 0 1 0 14,12", "M15.5,17 C15.5,18 17,20 17.5,20 C19,20 20.333,18.333 21,17 C21.667,15.333 21.5,11.167 19.5,5.5 C18.043,4.485 16.5,4.16 15,4 L14.028,5.923 A11.913,11.913 0 0 0 9.975,5.923 L9,4 C7.5,4.16 5.957,4.485 4.5,5.5 C2.5,11.167 2.333,15.333 3,17 C3.667,18.333 5,20 6.5,20 C7,20 8.5,18 8.5,17", "M7,16.5 C10.5,17.5 13.5,17.5 17,16.5"]
    };

    public TablerIcon()
    {
        // Turns off hit testing so mouse input reaches whatever element hosts the icon, such as a
        // button.
        IsHitTestVisible = false;
        SnapsToDevicePixels = true;
        // These are local values, so they take precedence over style setters; to resize the icon,
        // set Width and Height on the element itself.
        Width = 20d;
        Height = 20d;
    }

    public TablerIconKind Kind
    {
        get => (TablerIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);

        // Uniform fit of the 24x24 canvas into the control rect, centered in both axes.
        if (ActualWidth <= 0 || ActualHeight <= 0)
        {
            // Skips drawing before layout has given the control a size, which also keeps scale
            // from being zero in the pen division below.
            return;
        }

        // Example: at 40x20 the smaller side gives a scale of 20/24 ≈ 0.833 and a drawn square 20
        // wide, so offsetX = (40 − 20)/2 = 10 and offsetY = 0.
        var scale = Math.Min(ActualWidth, ActualHeight) / 24d;
        var offsetX = (ActualWidth - 24d * scale) / 2;
        var offsetY = (ActualHeight - 24d * scale) / 2;

        // StrokeThickness is in control units; dividing by scale cancels the scale transform
        // so the visual weight stays constant across control sizes.
        var pen = new Pen(Foreground, StrokeThickness / scale)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };

        // The translate is pushed first, so it applies outermost: points are scaled in canvas
        // space, then shifted by offsets measured in control units.
        drawingContext.PushTransform(new TranslateTransform(offsetX, offsetY));
        drawingContext.PushTransform(new ScaleTransform(scale, scale));

        // Throws KeyNotFoundException for a Kind value with no table entry, though every named
        // TablerIconKind member has one. The path strings are parsed again on each render.
        foreach (var pathData in IconPaths[Kind])
        {
            // A null brush means outlines only, so closed figures such as the plug bodies are
            // stroked but not filled.
            drawingContext.DrawGeometry(null, pen, Geometry.Parse(pathData));
        }

        // Two pops match the two pushes above and leave the context as OnRender received it.
        drawingContext.Pop();
        drawingContext.Pop();
    }
}
