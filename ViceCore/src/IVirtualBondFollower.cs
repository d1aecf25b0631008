/*
 * Follower callbacks: its own addition and removal, child targets added or removed, expansion with
 * a count, and collapse.
 */
namespace Vice.Core
{
	/// <summary>
	/// Summary description for IVirtualBondFollower.
	/// </summary>
	public interface IVirtualBondFollower
	{
		void NotifyAddition();
		void NotifyRemoval();
		void Add(IVirtualBondTarget new_child_target);
		void Remove(IVirtualBondTarget old_child_target);
        void Expanded(int count);
        void Collapsed();
	}
}
