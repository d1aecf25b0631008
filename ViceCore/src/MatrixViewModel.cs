/*
 * Presents a matrix-valued property as editable translation, rotation (in degrees) and scale
 * vectors. Decompose fills the components lazily on first access. Each change to a component runs
 * Compose to rebuild m_MatrixValue and SetProperty to write it to the property, then raises
 * PropertyChanged for that component. Subclasses replace Decompose, Compose and SetProperty to
 * handle other value types while reusing the lazy init, the change checks and the ranged editor
 * view models.
 */
namespace Vice.Core {
	using System;
	using System.ComponentModel;
	using Vice.Core.Maths;

	public class MatrixViewModel : INotifyPropertyChanged {
		#region Data

		protected IPropertyViewModel m_Property;
		protected Matrix m_MatrixValue;
		protected bool m_IsDecomposed;
		protected Vector3   m_Translation;
		protected Vector3   m_Rotation;
		protected Vector3   m_Scale;
		#endregion /Data

		/// <summary>
		/// The matrix is taken only when the value's runtime type is exactly Matrix; otherwise
		/// m_MatrixValue keeps its default.
		/// </summary>
		public MatrixViewModel(IPropertyViewModel prop) {
			m_Property = prop;
			object val = m_Property.Value;
			if (val != null && val.GetType() == typeof(Matrix)) {
				m_MatrixValue = (Matrix)val;
			}
		}
		protected MatrixViewModel() {
		}
		#region Properties

		public Vector3 Translation {
			// Decomposition is deferred to the first read or write of any component.
			get { Init(); return m_Translation; }
			set {
				Init();
				// An unchanged value returns early, so assigning the same vector recomposes
				// nothing and raises no notification.
				if (value != m_Translation) {
					m_Translation = value;
					Apply();
					NPC("Translation");
				}
			}
		}
		public Vector3 Rotation {
			get { Init(); return m_Rotation; }
			set {
				Init();
				if (value != m_Rotation) {
					m_Rotation = value;
					Apply();
					NPC("Rotation");
				}
			}
		}
		public Vector3 Scale {
			get { Init(); return m_Scale; }
			set {
				Init();
				if (value != m_Scale) {
					m_Scale = value;
					Apply();
					NPC("Scale");
				}
			}
		}
		/// <summary>
		/// The editor view model is built once, over an ObjectMarshal wrapping this instance, so
		/// its edits flow through the Translation setter and from there into Compose and
		/// SetProperty. GetType() gives the runtime type, so a subclass still resolves the
		/// property. Setting the limits marks that editor as ranged.
		/// </summary>
		public ObjectPropertyViewModel TranslationProperty {
			get {
				if (m_TranslationViewModel == null) {
					m_TranslationViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Translation");
					m_TranslationViewModel.MinimumValue = new Vector3(-100, -100, -100);
					m_TranslationViewModel.MaximumValue = new Vector3(100, 100, 100);
				}
				return m_TranslationViewModel;
			}
		}
		public ObjectPropertyViewModel RotationProperty {
			get {
				if (m_RotationViewModel == null) {
					m_RotationViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Rotation");
					// Limits of plus or minus 180 on each axis match the degree units that Compose
					// converts.
					m_RotationViewModel.MinimumValue = new Vector3(-180, -180, -180);
					m_RotationViewModel.MaximumValue = new Vector3(180, 180, 180);
				}
				return m_RotationViewModel;
			}
		}
		public ObjectPropertyViewModel ScaleProperty {
			get {
				if (m_ScaleViewModel == null) {
					m_ScaleViewModel = new ObjectPropertyViewModel(new ObjectMarshal(GetType(), this), "Scale");
					// Scale has a lower limit of zero on every axis.
					m_ScaleViewModel.MinimumValue = new Vector3(0, 0, 0);
					m_ScaleViewModel.MaximumValue = new Vector3(100, 100, 100);
				}
				return m_ScaleViewModel;
			}
		}
		private ObjectPropertyViewModel m_TranslationViewModel;
		private ObjectPropertyViewModel m_RotationViewModel;
		private ObjectPropertyViewModel m_ScaleViewModel;
		#endregion /Properties
		#region Methods

		/// <summary>
		/// Nothing in this class clears m_IsDecomposed, so Decompose runs once per instance here
		/// and later changes to the underlying property are not read back into the components.
		/// </summary>
		private void Init() {
			if (!m_IsDecomposed) {
				Decompose();
				m_IsDecomposed = true;
			}
		}
		/// <summary>
		/// Compose has to refresh the stored value before SetProperty publishes it.
		/// </summary>
		private void Apply() {
			Compose();
			SetProperty();
		}
		/// <summary>
		/// The base version sets unit scale and leaves translation and rotation at their defaults;
		/// it does not read m_MatrixValue.
		/// </summary>
		protected virtual void Decompose() {
			m_Scale = new Vector3(1, 1, 1);
		}
		protected virtual void Compose() {
			// Scale, then the X, Y and Z rotations with negated angles, then translation are each
			// multiplied onto the right of the running product.
			Sharp3D.Math.Core.Matrix4F matrix = Sharp3D.Math.Core.Matrix4F.Identity;
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.Scaling(m_Scale.X, m_Scale.Y, m_Scale.Z);
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.RotateX(-m_Rotation.X * Maths.Constants.DegreesToRadians);
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.RotateY(-m_Rotation.Y * Maths.Constants.DegreesToRadians);
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.RotateZ(-m_Rotation.Z * Maths.Constants.DegreesToRadians);
			matrix *= Sharp3D.Math.Geometry3D.TransformationF.Translation(m_Translation.X, m_Translation.Y, m_Translation.Z);

			// Only the first three rows are copied, and the fourth row of m_MatrixValue stays as
			// it was.
			m_MatrixValue.M11 = matrix.M11;
			m_MatrixValue.M12 = matrix.M12;
			m_MatrixValue.M13 = matrix.M13;
			m_MatrixValue.M14 = matrix.M14;
			m_MatrixValue.M21 = matrix.M21;
			m_MatrixValue.M22 = matrix.M22;
			m_MatrixValue.M23 = matrix.M23;
			m_MatrixValue.M24 = matrix.M24;
			m_MatrixValue.M31 = matrix.M31;
			m_MatrixValue.M32 = matrix.M32;
			m_MatrixValue.M33 = matrix.M33;
			m_MatrixValue.M34 = matrix.M34;
		}
		protected virtual void SetProperty() {
			m_Property.Value = m_MatrixValue;
		}
		protected void NPC(string name) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		public event PropertyChangedEventHandler PropertyChanged;
		#endregion /Methods
	}
}
