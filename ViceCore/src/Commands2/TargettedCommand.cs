/*
 * A command bound to a fixed array of marshalled targets. It pulls typed interfaces out of them
 * and passes dirty-flag operations to every target that exposes a flag. It tells edit monitors on
 * each target, and on that target's source chain, when an edit begins and ends. Execute and Close
 * both release the targets after the base step completes.
 */
using System.Collections.Generic;
using System.Linq;
using Vice.Core;

namespace Commands2
{
    public class TargettedCommand : Command
    {
        private IInterfaceMarshal[] m_Targets;

        /// <summary>
        /// ToArray takes a snapshot, so the sequence is enumerated once and later changes to it are
        /// not seen.
        /// </summary>
        public TargettedCommand(IEnumerable<IInterfaceMarshal> targets)
        {
            m_Targets = targets.ToArray();
        }
        /// <summary>
        /// A null target becomes an empty array, so ReleaseTargets, Dirty and the notify loops run
        /// zero times.
        /// </summary>
        public TargettedCommand(IInterfaceMarshal target)
        {
            if (target != null)
            {
                m_Targets = new IInterfaceMarshal[] { target };
            }
            else
            {
                m_Targets = new IInterfaceMarshal[] { };
            }
        }

        protected IEnumerable<T> GetTargets<T>()
        {
            if (m_Targets != null)
            {
                foreach (var marshal in m_Targets)
                {
                    foreach (var o in marshal.GetInterfaces())
                    {
                        if (o is T)
                        {
                            yield return (T)o;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Hands out the internal array itself, which DoNothing uses to share one command's
        /// marshals with another.
        /// </summary>
        protected internal IEnumerable<IInterfaceMarshal> GetMarshalledTargets()
        {
            return m_Targets;
        }




        public override void ReleaseTargets()
        {
            foreach (var target in m_Targets)
            {
                target.Release();
            }
            base.ReleaseTargets();
        }
        public override IEnumerable<IInterfaceMarshal> GetTargets()
        {
            return m_Targets;
        }


        protected internal override bool Close()
        {
            // Release comes after the base step, and the base result is returned unchanged.
            bool ret = base.Close();

            ReleaseTargets();

            return ret;
        }
        protected internal override bool Execute()
        {
            bool ret = base.Execute();

            ReleaseTargets();

            return ret;
        }


        public override void Dirty(DirtyFlag.Operation dirty_operation)
        {
            foreach (var m in m_Targets)
            {
                foreach (var dirty in m.GetInterfaces<IHasDirtyFlag>())
                {
                    dirty.DirtyFlag.Modify(dirty_operation);
                }
            }
        }


        protected internal override void NotifyBegin()
        {
            base.NotifyBegin();

            foreach (var marshallable in m_Targets)
            {
                // Climbs from the target through GetSource until it returns null, so monitors on
                // every source marshal also hear of the edit; the chain must end.
                for (var m = marshallable; m != null; m = m.GetSource())
                {
                    foreach (var monitor in m.GetInterfaces<IMonitorEdits>())
                    {
                        monitor.NotifyBeginEdit(this);
                    }
                }
            }
        }
        protected internal override void NotifyEnd()
        {
            base.NotifyEnd();

            foreach (var marshallable in m_Targets)
            {
                for (var m = marshallable; m != null; m = m.GetSource())
                {
                    foreach (var monitor in m.GetInterfaces<IMonitorEdits>())
                    {
                        monitor.NotifyEndEdit(this);
                    }
                }
            }
        }
    }
}
