/*
 * Exposes one reflected property of the object behind an IInterfaceMarshal as an
 * IPropertyViewModel. Reads and writes go through the PropertyInfo on whichever object the marshal
 * currently returns. The marshal's InterfacesInvalidated event swaps the target and moves the
 * PropertyChanged subscription to it, and the target's PropertyChanged for this property name is
 * re-raised as a change of Value. Properties of ICollection type or of a class type other than
 * string are containers. Their Value is a child properties view model, built when IsOpen is set,
 * rebuilt when the target or the property value changes and disposed on close. An Init overload
 * must run before use, and Dispose undoes its subscriptions.
 */
namespace Vice.Core {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Collections.Specialized;
	using System.ComponentModel;
	using System.Reflection;
	using Vice.Core.Maths;

	public class ObjectPropertyViewModel : IPropertyViewModel {

		public ObjectPropertyViewModel(IInterfaceMarshal target_marshal, string prop_name, Type explicit_property_type = null) {
			Init(target_marshal, prop_name, explicit_property_type);
		}
		//========================================================================================
		public ObjectPropertyViewModel(IInterfaceMarshal target_marshal, PropertyInfo prop_info, Type explicit_property_type = null) {
			Init(target_marshal, prop_info, explicit_property_type);
		}
		/// <summary>
		/// Leaves every field unset, so a subclass using it must call one of the Init overloads
		/// before the instance is used.
		/// </summary>
		protected ObjectPropertyViewModel() { }

		protected void Init(IInterfaceMarshal target_marshal, string prop_name, Type explicit_property_type) {
			if (string.IsNullOrWhiteSpace(prop_name)) throw new ArgumentException("Must specify a property name", "prop_name");

			// The name is looked up on the runtime type of the marshal's current object, so the
			// marshal must already hold an object here.
			PropertyInfo prop_info = target_marshal.GetInterface().GetType().GetProperty(prop_name);
			if (prop_info == null) {
				// The message names DefaultInterfaceType, which can differ from the runtime type
				// searched above.
				throw new ArgumentException("Unable to find property '" + prop_name + "' on target of type '" + target_marshal.DefaultInterfaceType.Name + "'.");
			}
			Init(target_marshal, prop_info, explicit_property_type);
		}
		//========================================================================================
		protected void Init(IInterfaceMarshal target_marshal, PropertyInfo prop_info, Type explicit_property_type) {
			if (target_marshal == null) throw new ArgumentNullException("target_marshal");
			if (prop_info == null) throw new ArgumentNullException("prop_info");

			m_TargetMarshal = target_marshal;
			m_Property = prop_info;
			m_ExplicitPropertyType = explicit_property_type;

			// Subscribing before the first read makes later target swaps reach TargetInvalidated.
			m_TargetMarshal.InterfacesInvalidated += TargetInvalidated;
			m_Target = m_TargetMarshal.GetInterface();
			// TargetInvalidated below then sees the same object as old and new target, unhooks it
			// and hooks it again, so this instance ends with one subscription on it.
			TrackPropertyChanges(null, m_Target);
			// This call also caches the resolved type; no listeners exist yet, so its
			// notifications reach nobody.
			TargetInvalidated(null);

			// For value types the limits start as the type's default instance, for example 0 and 0
			// for an int property. This does not mark the property as ranged, because the fields
			// are set directly and not through MinimumValue and MaximumValue.
			if (DataType.IsClass == false && DataType.IsInterface == false) {
				m_MinValue = Activator.CreateInstance(DataType);
				m_MaxValue = Activator.CreateInstance(DataType);
			}
		}
		//========================================================================================
		private void TargetInvalidated(IInterfaceMarshal target) {
			object prev_target = m_Target;
			// The marshal is re-read whatever argument is passed, and the change subscription
			// moves from the previous object to the new one; either may be null.
			m_Target = m_TargetMarshal.GetInterface();
			TrackPropertyChanges(prev_target, m_Target);

			// Updates m_ConcreteType and raises the type notifications when the resolved type
			// differs.
			CheckConcreteType();

			// An open container is rebuilt so it shows the new target's collection or object.
			if (IsContainer && IsOpen) {
				SetupCollection();
			}

			// Listeners are told that every derived value may have changed, since any of them can
			// depend on the target.
			if (PropertyChanged != null) {
				NPC("Value");
				NPC("Model");
				NPC("IsContainer");
				NPC("IsEnumeration");
				NPC("IsRanged");
				NPC("IsAvailable");
				NPC("EnumIndex");
				NPC("EnumValues");
			}
		}
		//========================================================================================
		private bool CheckConcreteType() {
			if (m_Target != null) {
				// The resolved type depends only on the explicit type or the declared property
				// type, so after the first call with a target it differs only if Init runs again.
				// With no target nothing is compared.
				Type prop_type = m_ExplicitPropertyType != null ? m_ExplicitPropertyType : m_Property.PropertyType;
				if (prop_type != m_ConcreteType) {
					m_ConcreteType = prop_type;
					NPC("DataType");
					NPC("IsContainer");
					NPC("IsEnumeration");
					return true;
				}
			}
			return false;
		}
		//========================================================================================
		private void TrackPropertyChanges(object old_obj, object new_obj) {
			// A side that is null or does not implement INotifyPropertyChanged is skipped.
			if (old_obj != null) {
				if (old_obj is INotifyPropertyChanged) {
					((INotifyPropertyChanged)old_obj).PropertyChanged -= TargetObjectPropertyChanged;
				}
			}
			if (new_obj != null) {
				if (new_obj is INotifyPropertyChanged) {
					((INotifyPropertyChanged)new_obj).PropertyChanged += TargetObjectPropertyChanged;
				}
			}
		}
		//========================================================================================
		private void TargetObjectPropertyChanged(object sender, PropertyChangedEventArgs e) {
			// Changes to other properties of the target are ignored. For an open container the
			// child is rebuilt first, because the property may now hold a different collection or
			// object, and only then is Value announced.
			if (e.PropertyName == m_Property.Name) {
				if (IsContainer && IsOpen) {
					SetupCollection();
				}
				NPC("Value");
			}
		}
		//========================================================================================
		public string Name {
			get { return m_Property.Name; }
			set { throw new NotSupportedException(); }
		}
		//========================================================================================
		public string Description {
			get {
				return null;
			}
			set { throw new NotSupportedException(); }
		}
		//========================================================================================
		public Type DataType {
			// An explicit type given at Init takes priority over the declared property type.
			get { return m_ExplicitPropertyType != null ? m_ExplicitPropertyType : m_Property.PropertyType; }
		}
		//========================================================================================
		public object Value {
			get {
				// A container's Value is the child view model, which is null while closed, not the
				// raw property value.
				if (IsContainer) {
					return m_Collection;
				} else if (m_Target != null) {
					return m_Property.GetValue(m_Target, null);
				}
				return null;
			}
			set {
				if (IsContainer) {
					throw new NotSupportedException("Can't set a container property's view model value.");
				} else if (m_Target != null) {
					// A write happens only when a target exists and DataValue.Coerce reports that
					// the value was made to fit DataType; otherwise nothing is written.
					object value_out = value;
					if (DataValue.Coerce(ref value_out, DataType)) {
						m_Property.SetValue(m_Target, value_out, null);
					}
				}
			}
		}
		//========================================================================================
		public bool IsInherited {
			// These state flags are fixed for reflected properties.
			get { return false; }
		}
		//========================================================================================
		public bool IsOverridden {
			get { return false; }
			set { }
		}
		//========================================================================================
		public bool IsDirty {
			get { return false; }
		}
		//========================================================================================
		public bool IsAvailable {
			get { return m_Target != null; }
		}
		//========================================================================================
		public bool IsEditable {
			get {
				// Editability follows whether the property has a setter, so a get-only property is
				// read-only.
				return m_Property.CanWrite;
			}
		}
		//========================================================================================
		public bool IsReadOnly {
			get {
				return m_Property.CanWrite == false;
			}
		}
		//========================================================================================
		private bool IsClass {
			get {
				// The class test uses DataType, which may be the explicit type, while the string
				// exclusion uses the declared type.
				return DataType.IsClass && m_Property.PropertyType != typeof(string);
			}
		}
		//========================================================================================
		private bool IsCollection {
			get {
				// Tested on the declared type, so an explicit type given at Init does not change
				// it.
				return typeof(System.Collections.ICollection).IsAssignableFrom(m_Property.PropertyType);
			}
		}
		//========================================================================================
		public bool IsContainer {
			get {
				// For example, a List<int> property is both a collection and a class, while
				// neither a string nor an int property is a container.
				return IsCollection || IsClass;
			}
		}
		//========================================================================================
		public bool IsNameEditable {
			get { return false; }
		}
		//========================================================================================
		public bool IsDescriptionEditable {
			get { return false; }
		}
		//========================================================================================
		public bool IsEnumeration {
			get {
				// Uses the declared type, so an explicit type given at Init does not make a
				// property an enumeration.
				return m_Property.PropertyType.IsEnum;
			}
		}
		//========================================================================================
		public bool IsRanged {
			get { return m_IsRanged; }
		}
		//========================================================================================
		public bool IsOpen {
			get {
				return m_Collection != null;
			}
			set {
				if (value != IsOpen) {
					if (value) {
						// Opening can still leave m_Collection null when SetupCollection builds
						// nothing, such as for a null property value. IsOpen then keeps reading
						// false, though the Value and IsOpen notifications are still raised.
						SetupCollection();
					} else {
						if (m_Collection is IDisposable) {
							((IDisposable)m_Collection).Dispose();
						}
						m_Collection = null;
					}
					NPC("Value");
					NPC("IsOpen");
				}
			}
		}
		//========================================================================================
		public string[] EnumNames {
			get {
				// Valid only for enum properties, since Type.GetEnumNames throws for other types.
				return m_Property.PropertyType.GetEnumNames();
			}
		}
		//========================================================================================
		public int EnumIndex {
			get {
				// GetEnumValues lists values in the same order as GetEnumNames, so the index found
				// here lines up with EnumNames.
				Array enum_values = m_Property.PropertyType.GetEnumValues();
				// Returns -1 when there is no target or the value is not a defined member.
				if (m_Target == null) {
					return -1;
				}
				object current = m_Property.GetValue(m_Target, null);
				for (int i = 0; i < enum_values.Length; ++i) {
					// object.Equals on boxed values matches type and value. For an enum with A = 1
					// and B = 2 and a current value of B, the result is 1, while a combination
					// that is not a single defined member gives -1.
					if (object.Equals(enum_values.GetValue(i), current)) {
						return i;
					}
				}
				return -1;
			}
			set {
				throw new NotSupportedException();
			}
		}
		//========================================================================================
		public bool EnumAsRadioButtons {
			// No radio-button, flag or per-member enumeration models are offered, and Enumerations
			// is null.
			get { return false; }
		}
		//========================================================================================
		public bool EnumAsFlags {
			get { return false; }
		}
		//========================================================================================
		public List<EnumerationViewModel> Enumerations {
			get {
				return null;
			}
		}
		//========================================================================================
		public object MinimumValue {
			get { return m_MinValue; }
			set {
				// The comparison is by reference on boxed objects, so assigning a new boxed value
				// counts as a change. Any change turns on m_IsRanged, which nothing here turns
				// off, and no notification is raised.
				if (value != m_MinValue) {
					m_IsRanged = true;
					m_MinValue = value;
				}
			}
		}
		//========================================================================================
		public object MaximumValue {
			get { return m_MaxValue; }
			set {
				// Same rule as MinimumValue.
				if (value != m_MaxValue) {
					m_IsRanged = true;
					m_MaxValue = value;
				}
			}
		}
		//========================================================================================
		public object MinimumLimit {
			// Reading any of these four limits and steps throws, so views must not read them on
			// this type.
			get { throw new NotSupportedException(); }
		}
		//========================================================================================
		public object MaximumLimit {
			get { throw new NotSupportedException(); }
		}
		//========================================================================================
		public object LargeStep {
			get { throw new NotSupportedException(); }
		}
		//========================================================================================
		public object SmallStep {
			get { throw new NotSupportedException(); }
		}
		//========================================================================================
		public object Model {
			get {
				// Returns the current target object itself, or null when the marshal holds none.
				return m_Target;
			}
		}
		//========================================================================================
		public bool IsWorldSpace {
			get {
				return m_IsWorldSpace;
			}
			set {
				// Stored without raising PropertyChanged, unlike FrameOrigin.
				if (value != m_IsWorldSpace) {
					m_IsWorldSpace = value;
				}
			}
		}
		//========================================================================================
		public bool IsFrame {
			// An exact type match on DataType, so an explicit type of Frame counts.
			get { return DataType == typeof(Frame); }
		}
		//========================================================================================
		public FrameOrigin FrameOrigin {
			get {
				return m_FrameOrigin;
			}
			set {
				if (value != m_FrameOrigin) {
					m_FrameOrigin = value;
					NPC("FrameOrigin");
				}
			}
		}
		#region Methods

		//========================================================================================
		private void SetupCollection() {
			// Any previous child is disposed first, so a rebuild never leaves two live children.
			if (m_Collection != null) {
				if (m_Collection is IDisposable) {
					((IDisposable)m_Collection).Dispose();
				}
				m_Collection = null;
			}

			object enumerable = null;
			if (m_Target != null) {
				enumerable = m_Property.GetValue(m_Target, null);
			}

			if (enumerable != null) {
				// A child is built only when the value implements INotifyCollectionChanged or the
				// property is a class other than string; otherwise nothing is built and the
				// property stays closed.
				if (typeof(System.Collections.Specialized.INotifyCollectionChanged).IsAssignableFrom(enumerable.GetType()) || IsClass) {
					// If this is a collection, use a CollectionViewModel, otherwise pass off to a sub view model
					if (IsCollection) {
						ICollection collection = enumerable as ICollection;
						if (collection != null) {
							// For example, an array or List<T> value is both a class and an
							// ICollection, so it gets a CollectionViewModel.
							m_Collection = new CollectionViewModel(collection);
						}
					} else {
						// The new marshal is typed by the declared property type, while the nested
						// list reflects over the value's runtime type.
						m_Collection = new ObjectPropertiesViewModel(new ObjectMarshal(m_Property.PropertyType, enumerable));
					}
				}
			}
		}
		//========================================================================================
		protected void NPC(string name) {
			if (PropertyChanged != null) {
				PropertyChanged(this, new PropertyChangedEventArgs(name));
			}
		}
		//========================================================================================
		public event PropertyChangedEventHandler PropertyChanged;

		//========================================================================================
		public virtual void Dispose() {
			// Teardown runs in reverse of setup: the child view model, then the target's change
			// subscription, then the marshal subscription and the marshal itself.
			if (m_Collection != null) {
				if (m_Collection is IDisposable) {
					((IDisposable)m_Collection).Dispose();
				}
				m_Collection = null;
			}
			if (m_Target != null) {
				TrackPropertyChanges(m_Target, null);
				m_Target = null;
			}
			if (m_TargetMarshal != null) {
				m_TargetMarshal.InterfacesInvalidated -= TargetInvalidated;
				m_TargetMarshal.Release();
				m_TargetMarshal = null;
			}
		}

		#endregion /Methods
		#region Data

		// =================================
		// Marshalled fields
		private IInterfaceMarshal m_TargetMarshal;
		private object m_Target; 
		private PropertyInfo m_Property;
		/// <summary>
		/// Written and compared only in CheckConcreteType, where a difference triggers the type
		/// notifications.
		/// </summary>
		private Type m_ConcreteType;		// Concrete type of value (prefered over interfaces)
		private Type m_ExplicitPropertyType;	// If set, this takes priority over the property's natural type in 'PropertyType'
		/// <summary>
		/// Non-null exactly when the container is open.
		/// </summary>
		private IPropertiesViewModel m_Collection;

		// =================================
		// Author-exposed fields
		private bool m_IsRanged;		// If true, use Min/MaxValue as the property's value ranges
		/// <summary>
		/// These start as default instances for value types and as null otherwise; MinimumValue and
		/// MaximumValue decide when they mark the range.
		/// </summary>
		private object m_MinValue, m_MaxValue;	// User-set range for this value

		// =================================
		// Visual-only decorator fields
		private bool m_IsWorldSpace;		// If true, visual elements will render as 'world space'
		private FrameOrigin m_FrameOrigin;				// Display origin

		#endregion /Data

		#region IPropertyViewModel
		/// <summary>
		/// No frame editor is offered, so this always returns null.
		/// </summary>
		public FrameViewModel FrameEditing {
			get { return null; }
		}
		#endregion /IPropertyViewModel
	}
}
