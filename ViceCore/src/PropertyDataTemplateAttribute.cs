/*
 * Attribute for a property or class that carries a data template name, fixed at construction.
 */
namespace Vice.Core {
	using System;

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Class)]
	public class PropertyDataTemplateAttribute : Attribute {
		public PropertyDataTemplateAttribute(string template_name) {
			DataTemplateName = template_name;
		}
		public string DataTemplateName { get; private set; }
	}
}
