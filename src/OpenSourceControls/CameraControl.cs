using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;

namespace OpenSourceControls
{
    /// <summary>
    /// Holds a Viewport3D, filling the control with no offset, and points its camera.
    /// </summary>
    public class CameraControl : Decorator
    {
        /// <summary>
        /// Far enough for a 1250 wide keyboard at a field of view of 45 degrees, whichever key the
        /// camera looks at.
        /// </summary>
        private const double Distance = 1800;

        /// <summary>
        /// Looks at the target from in front of and above it; Z is up.
        /// </summary>
        public void LookAt(Point3D target, bool animate)
        {
            var camera = (PerspectiveCamera)((Viewport3D)Child).Camera;
            Vector3D lookDirection = new Vector3D(0, 1, -1) * (Distance / Math.Sqrt(2));
            Point3D position = target - lookDirection;
            camera.UpDirection = new Vector3D(0, 0, 1);
            if (animate)
            {
                Duration duration = new Duration(TimeSpan.FromSeconds(1));
                camera.BeginAnimation(ProjectionCamera.PositionProperty, new Point3DAnimation(position, duration));
                camera.BeginAnimation(ProjectionCamera.LookDirectionProperty, new Vector3DAnimation(lookDirection, duration));
            }
            else
            {
                camera.Position = position;
                camera.LookDirection = lookDirection;
            }
        }
    }
}
