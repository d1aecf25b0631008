using System;
using System.Linq;

using System.IO;

using Sharp3D.Math.Core;
using Sharp3D.Math.Geometry3D;

using Vice.Core;

namespace Belsarix.Plugin
{
    //CAMERA
    /// <summary>
    /// Camera can change how the outside world is seen.
    /// A Surface needs a camera to know how to transform 3D objects for rendering on a 2D screen.
    /// </summary>
    public class Camera : Vice.Core.Bond
    {
        /// <summary>
        /// Z is world up: yaw turns about Z, Elevate moves along Z and the right vector is built
        /// against the Z axis.
        /// </summary>
        private Vector3F m_Position;          // XYZ position
        private Vector3F m_Look;              // Look direction (normalised)
        private bool m_PositionChanged;
        private bool m_LookChanged;
        private float m_FieldOfView;    // Field of view (radians)
        private float m_FieldAspect;         // Field aspect ratio.
        private float m_Interest;            // Distance to object of interest.
        /// <summary>
        /// Counts nested BeginChange calls; only the outermost EndChange sends an update.
        /// </summary>
        int m_ChangeDepth;              // Begin/End matching.
        BondPriority m_Priority = BondPriority.NORMAL;   // Priority flag.

        /// <summary>
        /// Default camera setup.
        /// </summary>
        public Camera()
        {
            m_Position = new Vector3F(0, 0, 0);
            m_Look = new Vector3F(0, 1, 0);
            m_Interest = 1;
            // Default field of view is 60 degrees, expressed in radians.
            m_FieldOfView = (float)Math.PI / 3;
            m_FieldAspect = 1;
        }

        /// <summary>
        /// Position and look constructor.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="look"></param>
        public Camera(Vector3F position, Vector3F look)
        {
            m_Position = position;
            m_Look = look;
            m_Look.Normalize();
            m_Interest = 10.0f;
            m_FieldOfView = (float)Math.PI / 3;
            m_FieldAspect = 1;
        }

        /// <summary>
        /// Position, look and FOV constructor.
        /// FOV is measured in Degrees.
        /// </summary>
        /// <param name="position"></param>
        /// <param name="look"></param>
        /// <param name="fov_degrees"></param>
        /// <param name="field_aspect"></param>
        public Camera(Vector3F position, Vector3F look, float fov_degrees, float field_aspect = 1.0f)
        {
            m_Position = position;
            m_Look = look;
            m_Look.Normalize();
            m_Interest = 10.0f;
            // Degrees to radians: 0.017453292 is pi / 180, so 90 degrees gives about 1.5708.
            m_FieldOfView = fov_degrees * Vice.Core.Maths.Constants.DegreesToRadians;
            m_FieldAspect = field_aspect;
        }

        /// <summary>
        /// Write the camera's data to a stream. Maintain stream synch.
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public override bool Stream(BinaryWriter writer)
        {
            writer.Write(m_Position.X);
            writer.Write(m_Position.Y);
            writer.Write(m_Position.Z);
            writer.Write(m_Look.X);
            writer.Write(m_Look.Y);
            writer.Write(m_Look.Z);
            writer.Write(m_FieldOfView);
            writer.Write(m_FieldAspect);
            return true;
        }

        /// <summary>
        /// Get first cross product.
        /// </summary>
        /// <returns></returns>
        Vector3F GetRight()
        {
            // Look crossed with world Z; when Look is parallel to Z the product has zero length
            // and normalising it gives no usable direction.
            Vector3F right = Vector3F.CrossProduct(Look, Vector3F.ZAxis);
            right.Normalize();
            return right;
        }

        /// <summary>
        /// Get second cross product.
        /// </summary>
        /// <returns></returns>
        Vector3F GetUp()
        {
            // Built from the right vector, so it inherits the same problem when looking straight
            // up or down.
            Vector3F up = Vector3F.CrossProduct(GetRight(), Look);
            up.Normalize();
            return up;
        }

        Vector3F GetForward()
        {
            return m_Look;
        }

        /// <summary>
        /// Setup priority mode for this camera.
        /// High priority cameras have their movements updated independently of rendering speed.
        /// </summary>
        /// <param name="enable"></param>
        public void SetHighPriority(bool enable)
        {
            m_Priority = enable ? BondPriority.HIGH : BondPriority.NORMAL;
        }

        /// <summary>
        /// Signal beginning of change to this camera or its properties.
        /// Update is sent to server when EndChange is called and changes are detected.
        /// </summary>
        public void BeginChange()
        {
            ++m_ChangeDepth;
        }

        /// <summary>
        /// World position of the camera.
        /// </summary>
        public Vector3F Position
        {
            get
            {
                return m_Position;
            }
            set
            {
                m_Position = value;
                m_PositionChanged = true;
            }
        }

        /// <summary>
        /// Vector indicating direction of the camera's projection.
        /// </summary>
        public Vector3F Look
        {
            get
            {
                return m_Look;
            }
            set
            {
                m_Look = value;
                m_LookChanged = true;
            }
        }

        /// <summary>
        /// Distance from camera to the perceived centre of the scene.
        /// </summary>
        public float Interest
        {
            get
            {
                return m_Interest;
            }
            set
            {
                m_Interest = value;
            }
        }

        /// <summary>
        /// Signal end of change to this camera or its properties.
        /// Update is sent to server when changes are detected.
        /// </summary>
        public void EndChange()
        {
            // An EndChange without a matching BeginChange drives the depth below zero, and later
            // updates are then never sent.
            if (--m_ChangeDepth == 0)
            {
                // Interest changes alone never trigger a message, since the server is only sent
                // position and look.
                if (m_PositionChanged || m_LookChanged)
                {
                    MCameraSet message = new MCameraSet();
                    message.Position = m_Position;
                    message.Look = m_Look;
                    // The dirty flags are cleared only after sending, so changes made within the
                    // block are sent together in one message.
                    Send(message, m_Priority);
                    m_PositionChanged = false;
                    m_LookChanged = false;
                }
            }
        }

        //move to position where it looks directly at a point from a distance using a direction
        public void LookAt(Vector3F point_of_interest, Vector3F look_direction, float distance)
        {
            BeginChange();
            Look = look_direction;
            m_Look.Normalize();
            Interest = distance;
            // Places the camera so that moving Interest along Look reaches the point; for example
            // a point at (0,0,0), look (0,1,0) and distance 5 puts the camera at (0,-5,0).
            Position = point_of_interest - Vector3F.Multiply(Look, Interest);
            EndChange();
        }

        /// <summary>
        /// Rotate around the object of interest using view space radians for pitch yaw.
        /// </summary>
        /// <param name="yaw"></param>
        /// <param name="pitch"></param>
        public void Orbit(float yaw, float pitch)
        {
            BeginChange();

            //origin is based on the look vector using interest distance
            Vector3F poi = Position + Vector3F.Multiply(Look, Interest);

            //pitch
            Matrix4F pitch_m = TransformationF.RotationAxis(GetRight(), pitch);
            Vector3F up = GetUp();
            Vector3F up_t = Matrix4F.Transform(pitch_m, up);
            //only pitch while the up vector does not flip over
            if( (up.Z < 0) == (up_t.Z < 0) )
            {
                Look = Matrix4F.Transform(pitch_m, Look); // rotate order matters
            }

            //yaw around world Z
            Matrix4F yaw_m = TransformationF.RotateZ(-yaw);
            Look = Matrix4F.Transform(yaw_m, Look);

            m_Look.Normalize();
            // Keeps the point of interest fixed and Interest unchanged while the camera moves
            // around it.
            Position = poi - Vector3F.Multiply(Look, Interest);
            EndChange();
        }

        /// <summary>
        /// Rotate around the camera's position using view space radians for pitch and yaw.
        /// </summary>
        /// <param name="yaw"></param>
        /// <param name="pitch"></param>
        public void Rotate(float yaw, float pitch)
        {
            BeginChange();

            //pitch
            Matrix4F pitch_m = TransformationF.RotationAxis(GetRight(), pitch);

            Vector3F up = GetUp();
            Vector3F up_t = Matrix4F.Transform(pitch_m, up);
            //only pitch while the up vector does not flip over
            if( (up.Z < 0) == (up_t.Z < 0) )
            {
                Look = Matrix4F.Transform(pitch_m, Look); // rotate order matters
            }

            Matrix4F yaw_m = TransformationF.RotateZ(-yaw);
            Look = Matrix4F.Transform(yaw_m, Look);

            // Normalises to remove drift that builds up from repeated matrix transforms; the
            // position is left unchanged.
            m_Look.Normalize();
            EndChange();
        }
        
        /// <summary>
        /// Change the distance between the positon and the object of interest.
        /// </summary>
        /// <param name="amount"></param>
        public void Approach(float amount)
        {
            BeginChange();    //do not allow camera to overshoot the object of interest
            // The lower bound of negative infinity has no effect, so only moving past the point is
            // capped: backing away is unlimited, and Interest never goes below zero.
            amount = Math.Max(float.NegativeInfinity, Math.Min(amount, Interest));
            Vector3F move = Vector3F.Multiply(Look, amount);
            Position = Position + move;
            Interest = Interest - amount;
            EndChange();
        }

        /// <summary>
        /// Move orthographically in the camera's view space (up and right).
        /// </summary>
        /// <param name="right"></param>
        /// <param name="up"></param>
        public void Pan(float right, float up)
        {
            BeginChange();
            // Screen up maps to negative camera up, so a positive up value moves the camera down
            // along its up vector.
            Vector3F xmove = Vector3F.Multiply(GetUp(), -up);
            Vector3F ymove = Vector3F.Multiply(GetRight(), right);
            Position += xmove + ymove;
            EndChange();
        }

        /// <summary>
        /// Move orthographically in the camera's world space (up and look).
        /// </summary>
        /// <param name="across"></param>
        /// <param name="along"></param>
        public void Slide(float across, float along)
        {
            BeginChange();

            Vector3F up = GetUp();    //(vertical is projected to XY)
            Vector3F look = Look;   //(along is projected to XY)

            //ensure moving along a plane
            look.Z = 0;                 //project onto the plane
            if (look.GetLength() < 0.001f) //camera is probably looking straight down
            {
                look = up;            //move in the camera's up axis instead
                look.Z = 0;             //project onto the plane
            }
            if (look.GetLength() > 0)   //up is zero too when Look is exactly vertical
                look.Normalize();

            //because we're up-vector based instead of roll-less, up may be flipped if camera goes upside down
            if (up.Z < 0) look = Vector3F.Negate(look);

            Position += Vector3F.Multiply(look, along);

            // The across value is negated, so a positive value moves the camera left.
            Position += Vector3F.Multiply(GetRight(), -across);
            EndChange();
        }

        /// <summary>
        /// Move orthographically in the camera's world space (right and look).
        /// </summary>
        /// <param name="right"></param>
        /// <param name="forward"></param>
        public void Dolly(float right, float forward)
        {
            BeginChange();
            Position += Vector3F.Multiply(GetRight(), right);
            // Forward is the full look vector, including its Z part, unlike Slide which stays in
            // the XY plane.
            Position += Vector3F.Multiply(GetForward(), forward);
            EndChange();
        }

        /// <summary>
        /// Move up and down.
        /// </summary>
        /// <param name="amount"></param>
        public void Elevate(float amount)
        {
            BeginChange();
            Position += new Vector3F(0, 0, amount);
            EndChange();
        }

        /// <summary>
        /// Handle new camera update message.
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public bool HandleMCameraSet(MCameraSet message)
        {
            // Writes the fields directly without setting the dirty flags, so a server update is
            // not sent straight back.
            m_Position = message.Position;
            m_Look = message.Look;
            return false;
        }
    }

    /// <summary>
    /// The Camera Manager manages change of camera perspective.
    /// </summary>
    public class CameraManager : Vice.Core.Bond
    {
        /// <summary>
        /// Add a new camera.
        /// </summary>
        /// <param name="camera"></param>
        /// <returns></returns>
        public Camera AddCamera(Camera camera)
        {
            AddBond(camera);
            return camera;
        }
    }
}
