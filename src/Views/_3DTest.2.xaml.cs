/*
 * Lets the user rotate a 3D scene by dragging with the left mouse button. Mouse down records the
 * position and captures the mouse. Each move turns the pointer delta into angles about the X and Y
 * axes, adds them to running totals and rebuilds the camera transform. Mouse up ends the drag and
 * releases the capture. The totals persist between drags, so each drag continues from the previous
 * orientation.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Controls;

namespace Talrovel.Views
{
    public partial class _3DTest : Page
    {
        private Point _lastMousePosition;
        private bool isDragging = false;
        private double currentAngleX = 0;
        private double currentAngleY = 0;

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
                Mouse.Capture(this); // マウス操作を確実に受け取れるように
            }
        }

        private void Window_MouseMove(object sender, MouseEventArgs e)
        {
            if (isDragging)
            {
                Point currentMousePosition = e.GetPosition(this);
                double deltaX = currentMousePosition.X - _lastMousePosition.X;
                double deltaY = currentMousePosition.Y - _lastMousePosition.Y;

                // 回転感度を調整（お好みで）
                double sensitivityX = deltaY / 1d; // X軸回転
                // Vertical movement turns the scene about the X axis and horizontal movement about
                // the Y axis with the sign flipped, at one degree per pixel. For example, dragging
                // 10 pixels right lowers currentAngleY by 10.
                double sensitivityY = -deltaX / 1d; // Y軸回転

                // Apply the rotation
                currentAngleX += sensitivityX;
                currentAngleY += sensitivityY;

                // Apply rotation transformation to the 3D content
                var transformGroY = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(1, 0, 0), currentAngleX));
                var transformGroX = new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0, 1, 0), currentAngleY));

                // A new group is built from the running totals on every move instead of stacking
                // increments, with the X-axis rotation added before the Y-axis one.
                var finalTransform = new Transform3DGroup();
                finalTransform.Children.Add(transformGroY);
                finalTransform.Children.Add(transformGroX);

                // Set the transform to the camera (applies to the whole scene)
                graphCamera.Transform = finalTransform;

                // Updating the reference point makes the next delta relative to this move rather
                // than to where the drag started.
                _lastMousePosition = currentMousePosition;
            }
        }

        private void Window_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                isDragging = false;
                Mouse.Capture(null); // キャプチャ解除
            }
        }
    }
}
