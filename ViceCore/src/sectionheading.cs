/*
 * Marker type with no members, used as the data type of properties flagged as section headings.
 */
namespace Vice.Core
{
	public class SectionHeading
	{
		public SectionHeading()
		{
		}
	}
}
