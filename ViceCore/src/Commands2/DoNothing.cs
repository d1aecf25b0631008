/*
 * A command with no work of its own that still carries base targets, so it takes part in edit
 * notification, dirtying and release. When given a tag, Open, Close and Execute each write a
 * console line naming it before deferring to the base.
 */
using System;
using Vice.Core;


namespace Commands2
{
    public class DoNothing : TargettedCommand
    {
        private string m_Tag;

        /// <summary>
        /// The cast picks the single-target constructor, which turns null into an empty target
        /// list.
        /// </summary>
        public DoNothing()
            : base((IInterfaceMarshal)null)
        {
        }
        public DoNothing(TargettedCommand opposite_command)
            : base(opposite_command.GetMarshalledTargets())
        {
        }
        public DoNothing(object target)
            : base(ObjectMarshal.MarshalObject(target))
        {
        }
        public DoNothing(Object target, string tag)
            : base(ObjectMarshal.MarshalObject(target))
        {
            m_Tag = tag;
        }
        protected internal override bool Open()
        {
            if (m_Tag != null)
            {
                Console.WriteLine("DoNothing.Open() " + m_Tag);
            }
            return base.Open();
        }
        protected internal override bool Close()
        {
            if (m_Tag != null)
            {
                Console.WriteLine("DoNothing.Close() " + m_Tag);
            }
            return base.Close();
        }
        protected internal override bool Execute()
        {
            if (m_Tag != null)
            {
                Console.WriteLine("DoNothing.Execute() " + m_Tag);
            }
            return base.Execute();
        }

    }
}
