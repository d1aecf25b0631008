/*
 * Base for undoable commands that collect remote messages, usually while a subclass's Open runs,
 * and then send them in order to the first target implementing IRemoteCommandTarget when executed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    public class TargettedCompositeRemoteCommand : Commands2.TargettedCommand
    {
        /// <summary>
        /// Command constructor.
        /// </summary>
        public TargettedCompositeRemoteCommand(IEnumerable<IInterfaceMarshal> targets)
            : base(targets)
        {
        }

        /// <summary>
        /// Command constructor.
        /// </summary>
        public TargettedCompositeRemoteCommand(IInterfaceMarshal target)
            : base(target)
        {
        }

        /// <summary>
        /// Command to execute.
        /// </summary>
        private List<MRemoteCommand> m_Commands = new List<MRemoteCommand>();

        /// <summary>
        /// Add a remote command to broadcast.
        /// </summary>
        protected void AddRemoteCommand(MRemoteCommand cmd)
        {
            // Messages are appended and never cleared here, so each Execute resends the whole list
            // in insertion order.
            m_Commands.Add(cmd);
        }

        // ViceCommand

        protected override bool Execute()
        {
            // First throws if no target implements IRemoteCommandTarget.
            var target = GetTargets<IRemoteCommandTarget>().First();
            foreach (MRemoteCommand cmd in m_Commands)
            {
                // Sending stops at the first failed message; earlier messages remain sent and
                // base.Execute is skipped.
                if (!target.SendCommand(cmd))
                {
                    return false;
                }
            }
            return base.Execute();
        }
    }


}
