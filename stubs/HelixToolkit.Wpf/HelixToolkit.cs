// Stand-in for the HelixToolkit.Wpf renderer (package not served here): plain WPF 3D elements
// with only the members Talrovel calls. The viewport hosts a WPF Viewport3D; the visuals keep
// their values and build simple geometry where WPF can draw it without the toolkit.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf;

[ContentProperty(nameof(Children))]
public class HelixViewport3D : ContentControl
{
    private readonly Viewport3D _viewport = new();

    public HelixViewport3D() => Content = _viewport;

    public Camera Camera { get => _viewport.Camera; set => _viewport.Camera = value; }
    public Visual3DCollection Children => _viewport.Children;
    public bool ShowCoordinateSystem { get; set; }
    public bool ShowViewCube { get; set; }
    public bool ZoomExtentsWhenLoaded { get; set; }
}

/// <summary>A white directional light.</summary>
public class SunLight : ModelVisual3D
{
    public SunLight() => Content = new DirectionalLight(Colors.White, new Vector3D(-1, -1, -1));
}

/// <summary>Keeps the line segments (consecutive point pairs); the stand-in draws no lines.</summary>
public class LinesVisual3D : ModelVisual3D
{
    public Point3DCollection Points { get; set; } = [];
    public Color Color { get; set; } = Colors.Black;
    public double Thickness { get; set; } = 1;
}

/// <summary>An arrow from Point1 to Point2; the stand-in keeps its values.</summary>
public class ArrowVisual3D : ModelVisual3D
{
    public Point3D Point1 { get; set; }
    public Point3D Point2 { get; set; }
    public double Diameter { get; set; } = 1;
    public Brush? Fill { get; set; }
    public bool Visible { get; set; } = true;
}

/// <summary>A text label at a 3D position; the stand-in keeps its values.</summary>
public class BillboardTextVisual3D : ModelVisual3D
{
    public string Text { get; set; } = string.Empty;
    public Point3D Position { get; set; }
    public double FontSize { get; set; } = 12;
    public Brush? Foreground { get; set; }
    public Brush? Background { get; set; }
}

/// <summary>A group of text labels held as child visuals.</summary>
public class BillboardTextGroupVisual3D : ModelVisual3D
{
}
