/*
 * Target side of a virtual bond: followers watch it, add or remove children passing themselves as
 * the editing parent, and expand or collapse it; it reports auto-expand, whether it has children,
 * and its parent bond.
 */
namespace Vice.Core
{
	/// <summary>
	/// Summary description for IVirtualBondTarget.
	/// </summary>
	public interface IVirtualBondTarget
	{
		void Watch(IVirtualBondFollower interested_parent);
		void Add(IVirtualBondFollower editing_parent, IVirtualBondTarget new_child_target);
		void Remove(IVirtualBondFollower editing_parent, IVirtualBondTarget old_child_target);
        void Expand(IVirtualBondFollower interested_parent);
        void Collapse(IVirtualBondFollower interested_parent);
        bool IsAutoExpand { get;  }
        bool HasChildren { get; }
		VirtualBond Parent { get; }
	}
}
