/*
 * Edits a Frame-valued property through the translation, rotation and scale inherited from
 * MatrixViewModel. The constructor keeps a Frame built from the property's value when that value's
 * runtime type is exactly Frame. Decompose reads size, origin and a Z angle from that Frame.
 * Compose rebuilds its axes and the matrix from the edited components, and SetProperty writes a
 * new Frame back to the property.
 */
namespace Vice.Core {
	using System;
	using Vice.Core.Maths;

	public class FrameViewModel : MatrixViewModel {
		private Frame m_FrameValue;
	
		public FrameViewModel(IPropertyViewModel prop) {
			m_Property = prop;
			object val = m_Property.Value;
			if (val != null && val.GetType() == typeof(Frame)) {
				m_FrameValue = new Frame((Frame)val);
			}
		}
		#region MatrixViewModel

		/// <summary>
		/// Only the Z angle is recovered, from the direction of the X axis in the XY plane, and X
		/// and Y rotation keep what they held. The factor turns Atan2's radians into the degrees
		/// Compose expects, so an X axis of (0, 1, 0) gives 90.
		/// </summary>
		protected override void Decompose() {
			m_Scale = m_FrameValue.Size;
			m_Translation = m_FrameValue.Origin;
			m_Rotation.Z = (float)Math.Atan2(m_FrameValue.XAxis.Y, m_FrameValue.XAxis.X) * 57.295776f;
		}
		protected override void Compose() {
			Sharp3D.Math.Core.Matrix4F matrix = Sharp3D.Math.Core.Matrix4F.Identity;
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.RotateX(-m_Rotation.X * Maths.Constants.DegreesToRadians);
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.RotateY(-m_Rotation.Y * Maths.Constants.DegreesToRadians);
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.RotateZ(-m_Rotation.Z * Maths.Constants.DegreesToRadians);
			m_FrameValue.Size = m_Scale;
			// The first three rows of the rotation matrix become the Frame's axes, while scale
			// goes into Size and not into the axes.
			m_FrameValue.XAxis = new Vector3(matrix.M11, matrix.M12, matrix.M13);
			m_FrameValue.YAxis = new Vector3(matrix.M21, matrix.M22, matrix.M23);
			m_FrameValue.ZAxis = new Vector3(matrix.M31, matrix.M32, matrix.M33);
			m_FrameValue.Origin = m_Translation;

			// Compute the full matrix (scale, rotation, translation); vectors are columns, so the
			// translation goes on the left to apply last and its column stays the Frame's origin.
			Sharp3D.Math.Core.Matrix4F full = Sharp3D.Math.Core.Matrix4F.Identity;
			full *= Sharp3D.Math.Geometry3D.TransformationF.Scaling(m_Scale.X, m_Scale.Y, m_Scale.Z);
			full *= matrix;
			full = Sharp3D.Math.Geometry3D.TransformationF.Translation(m_Translation.X, m_Translation.Y, m_Translation.Z) * full;

			m_MatrixValue.M11 = full.M11;
			m_MatrixValue.M12 = full.M12;
			m_MatrixValue.M13 = full.M13;
			m_MatrixValue.M14 = full.M14;
			m_MatrixValue.M21 = full.M21;
			m_MatrixValue.M22 = full.M22;
			m_MatrixValue.M23 = full.M23;
			m_MatrixValue.M24 = full.M24;
			m_MatrixValue.M31 = full.M31;
			m_MatrixValue.M32 = full.M32;
			m_MatrixValue.M33 = full.M33;
			m_MatrixValue.M34 = full.M34;
		}
		protected override void SetProperty() {
			m_Property.Value = new Frame(m_FrameValue);
		}
		#endregion /MatrixViewModel
	}
}
