/*
 * Attribute for a class or property that records a view model type, fixed at construction.
 */
namespace Vice.Core {
	using System;

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Property)]
	public class PropertyViewModelAttribute : Attribute {
		public PropertyViewModelAttribute(Type type) {
			ViewModelType = type;
		}
		public Type ViewModelType { get; private set; }
	}
}
