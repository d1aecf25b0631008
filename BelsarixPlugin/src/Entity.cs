/*
 * A bond that keeps a list of its child entities alongside its children. It raises events as
 * children join or leave, and holds at most one analysis bond, which each call to Analyse
 * replaces.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Belsarix.Plugin
{
    public class Entity : Vice.Core.Bond
    {
        private List<Entity> m_Entities = new List<Entity>(); //sub-components

        public Entity()
        {
        }

        /// <summary>
        /// Writes no data of its own and does not call the base.
        /// </summary>
        public override bool Stream(BinaryWriter writer)
        {
            return true;
        }

        public delegate void EntityChangeHandler(Entity e);

        public event EntityChangeHandler EntityAdded;
        public event EntityChangeHandler EntityRemoving;

        public EntityAnalysis Analysis
        {
            get;
            set;
        }

        public void Analyse(IntPtr target_node = default(IntPtr))
        {
            // The previous analysis is removed from the bond tree before a new one is made, so
            // only one stays attached.
            if(Analysis != null)
            {
                RemoveBond(Analysis);
                Analysis = null;
            }

            Analysis = new EntityAnalysis(target_node);
            AddBond(Analysis);
        }

        protected override void OnAddedChild(Vice.Core.Bond child, int index)
        {
            Entity new_entity = (Entity)child;
            // The list gains the child before EntityAdded fires, so handlers see it already
            // present.
            m_Entities.Add(new_entity);

            if (EntityAdded != null)
            {
                EntityAdded(new_entity);
            }
        }

        protected override void OnRemovingChild(Vice.Core.Bond child, int index)
        {
            Entity removing = (Entity)child;

            // Handlers run before the entity leaves the list, so they still find it among the
            // sub-components.
            if (EntityRemoving != null)
            {
                EntityRemoving(removing);
            }

            m_Entities.Remove(removing);
        }
    }
}
