// Stand-in for HelixToolkit.Wpf (a 3D viewport library): a plain WPF Viewport3D in a control, with the members
// SyvaRio's preview uses. No mouse navigation; the view cube and the axes are not drawn.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Media3D;

[assembly: XmlnsDefinition("http://helix-toolkit.org/wpf", "HelixToolkit.Wpf")]

namespace HelixToolkit.Wpf;

[ContentProperty(nameof(Children))]
public class HelixViewport3D : ContentControl
{
    private readonly Viewport3D _viewport = new();

    public HelixViewport3D()
    {
        var border = new Border { Child = _viewport };
        border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        Content = border;
    }

    public Visual3DCollection Children => _viewport.Children;

    public Camera Camera
    {
        get => _viewport.Camera;
        set => _viewport.Camera = value;
    }

    public bool ShowViewCube { get; set; }

    public bool ShowCoordinateSystem { get; set; }

    /// <summary>Moves a perspective camera back along its look direction until every child fits.</summary>
    public void ZoomExtents()
    {
        var bounds = Rect3D.Empty;
        foreach (var child in Children)
        {
            bounds.Union(VisualTreeHelper.GetContentBounds(child));
            bounds.Union(VisualTreeHelper.GetDescendantBounds(child));
        }
        if (bounds.IsEmpty || Camera is not PerspectiveCamera camera) return;

        var center = new Point3D(bounds.X + bounds.SizeX / 2, bounds.Y + bounds.SizeY / 2, bounds.Z + bounds.SizeZ / 2);
        var radius = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length / 2;
        var direction = camera.LookDirection;
        direction.Normalize();
        var distance = radius / Math.Sin(camera.FieldOfView * Math.PI / 360);
        camera.Position = center - direction * distance;
        camera.LookDirection = direction * distance;
    }
}

/// <summary>An ambient and a directional light, so diffuse materials are not black.</summary>
public class DefaultLights : ModelVisual3D
{
    public DefaultLights()
    {
        Content = new Model3DGroup
        {
            Children =
            {
                new AmbientLight(Color.FromRgb(96, 96, 96)),
                new DirectionalLight(Colors.White, new Vector3D(-1, -2, -3)),
            }
        };
    }
}
