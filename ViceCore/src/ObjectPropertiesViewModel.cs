/*
 * Builds an observable list of ObjectPropertyViewModel entries, one for each public instance
 * property of the marshal's current object, ordered by name and filtered by the Visible attribute.
 * The list is filled once, in the constructor, from whatever object the marshal holds then, and an
 * empty marshal yields an empty list. Dispose releases the shared marshal.
 */
namespace Vice.Core {
	using System.Collections.ObjectModel;
	using System.Linq;
	using System.Reflection;

	/// <summary>
	/// An ObjectPropertiesViewModel contains view models for the public, visible
	/// properties of an object, found by reflection.
	/// </summary>
	public class ObjectPropertiesViewModel : ObservableCollection<IPropertyViewModel>, IPropertiesViewModel {
		#region Data

		IInterfaceMarshal m_Target;

		#endregion /Data

		//========================================================================================
		public ObjectPropertiesViewModel(IInterfaceMarshal target_marshal) {
			m_Target = target_marshal;

			object target = m_Target.GetInterface();
			if (target != null) {
				PropertyInfo[] all_props = target.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
				foreach (PropertyInfo prop in all_props.OrderBy(p => p.Name)) {
					// Check that we're allowed to be visible
					object[] visible_attribs = prop.GetCustomAttributes(typeof(ObjectPropertyAttributes.Visible), true);
					bool is_visible = true;
					if (visible_attribs.Length > 0) {
						// When present, the first Visible attribute decides; a property without
						// one is shown.
						is_visible = ((ObjectPropertyAttributes.Visible)visible_attribs[0]).IsVisibile;
					}
					if (is_visible == false) {
						// Skip this property
						continue;
					}
					// Every entry shares this same marshal instance.
					ObjectPropertyViewModel p = new ObjectPropertyViewModel(m_Target, prop.Name);
					Add(p);
				}
			}
		}
		//========================================================================
		public virtual void Dispose() {
			if (m_Target != null) {
				m_Target.Release();
				m_Target = null;
			}
		}
	}
}
