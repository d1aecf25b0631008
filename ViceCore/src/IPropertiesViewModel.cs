using System.Collections.Generic;
using System.Collections.Specialized;

namespace Vice.Core
{
	/// <summary>
	/// One page of a property grid: an observable collection of property view models.
	/// </summary>
	public interface IPropertiesViewModel : IEnumerable<IPropertyViewModel>, INotifyCollectionChanged
	{
	}
}
