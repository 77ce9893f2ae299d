/*
 * Lets the user orbit the page's camera by dragging with the left mouse button. MouseDown records
 * the start point and captures the mouse, each MouseMove turns the pointer delta into accumulated
 * angles about X and Y and rebuilds the camera transform, and MouseUp ends the drag. The angles
 * persist between drags, so a new drag continues from the last orientation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Talrovel.Views;

/// <summary>
/// _3DTest.xaml の相互作用ロジック
/// </summary>
public partial class _3DTest : Page
{
    private Point _lastMousePosition;
    bool isDragging;
    private double currentAngleX = 0;  // X軸での回転角度
    private double currentAngleY = 0;  // Y軸での回転角度

    public _3DTest()
    {
        InitializeComponent();
    }

    private void Window_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            _lastMousePosition = e.GetPosition(this);
            isDragging = true;
            Mouse.Capture(this);  // マウスをキャプチャしてドラッグ操作中に他の場所から外れないようにする
        }
    }

    private void Window_MouseMove(object sender, MouseEventArgs e)
    {
        if (isDragging)
        {
            Point currentMousePosition = e.GetPosition(this);
            // Moving 10 right and 5 down adds 5 degrees about X and -10 degrees about Y.
            double dx = currentMousePosition.X - _lastMousePosition.X;
            double dy = (currentMousePosition.Y - _lastMousePosition.Y) / 1.0; // Y軸の感度調整
            double dydegree = -dx / 1.0; // X軸の感度調整

            currentAngleX += dy; // X軸の回転角度を更新
            currentAngleY += dydegree; // Y軸の回転角度を更新

            RotateTransform3D rotateX = new(
                new AxisAngleRotation3D(new Vector3D(1, 0, 0), currentAngleX)
            );

            RotateTransform3D rotateY = new(
                new AxisAngleRotation3D(new Vector3D(0, 1, 0), currentAngleY)
            );

            // Rebuilt from the running totals on each move rather than added to the old transform;
            // the X rotation is applied first, then the Y rotation.
            Transform3DGroup group = new();
            group.Children.Add(rotateX);
            group.Children.Add(rotateY);

            graphCamera.Transform = group;

            // Without this update, each move would add the full distance since the drag started
            // again.
            _lastMousePosition = currentMousePosition;
        }
    }

    private void Window_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            isDragging = false;
            Mouse.Capture(null);  // マウスキャプチャを解除
        }
    }
}
