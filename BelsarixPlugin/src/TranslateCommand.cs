using System;
using System.Collections.Generic;
using System.Windows;

using Vice.Core;

namespace Belsarix.Plugin
{
	/// <summary>
	/// A command to translate sets of translatable objects.
	/// Maintains state for undo / redo operations.
	/// </summary>
	public class TranslateCommand : Commands2.TargettedCommand
	{
		#region Private members 

		/// <summary>
		/// Flag that determnines if this command is undoing an action.
		/// </summary>
		bool m_IsUndo = false;

		/// <summary>
		/// Map of element id's to positions for undo / redo.
		/// </summary>
		Dictionary<int,Point> m_Locations = new Dictionary<int,Point>();

        /// <summary>
        /// Map of translatable ID's to custom objects that describe custom translation state.
        /// </summary>
        private Dictionary<int, object> m_TranslationStates = new Dictionary<int, object>();

        #endregion

        #region Constructor

        /// <summary>
        /// TranslateCommand constructor with multiple targets.
        /// </summary>
        public TranslateCommand(IEnumerable<IInterfaceMarshal> targets) : base(targets)
        {
        }

		/// <summary>
		/// TranslateCommand constructor for a single target.
		/// </summary>
		public TranslateCommand(IInterfaceMarshal target) : base(target)
		{
		}

		#endregion

		#region Command life cycle 

		/// <summary>
		/// Ensures the opposite of this commmand is set to an
		/// an undo translation command.
		/// </summary>
		protected override bool Open()
		{
         // Begin notifications go only to the forward command, so undo and redo of the reverse
         // side raise none.
         if (!m_IsUndo)
         {
            // Notify begin
            foreach (ITranslatableWithNotifications i in NotifyableTranslatables)
            {
               i.NotifyBeginTranslation();
            }
         }
         // The undo is created once, before execution, so it captures the locations and
         // translation states from before the move.
         if (!m_IsUndo && Opposite == null)
				{
					TranslateCommand undo = new TranslateCommand(GetMarshalledTargets());
					// Marking the reverse command as undo stops it from notifying and from
					// overwriting its stored locations when it closes.
					undo.m_IsUndo = true;
					// Store the original locations for the
					// undo / redo operation.
               StoreLocations(undo.m_Locations, undo.m_TranslationStates);
					Opposite = undo;
				}
				return base.Open();
		}

		/// <summary>
		/// Ensures the opposite of this command has its
		/// original locations restored.
		/// </summary>
		protected override bool Close()
		{
         if (!m_IsUndo)
         {
            // Notify end
            foreach (ITranslatableWithNotifications i in NotifyableTranslatables)
            {
               i.NotifyEndTranslation();
            }
         }
         if (!m_IsUndo)
			{
				// Make sure the command stores the new location
				// (after a redo op).
             StoreLocations(m_Locations, m_TranslationStates);
			}

			return base.Close();
		}

		/// <summary>
		/// Performs the actual targt re-positioning.
		/// </summary>
		protected override bool Execute()
		{
			PositionTargets();
			return base.Execute();
		}
		#endregion

		#region Conveniences

		/// <summary>
		/// Targets that are Translatables.
		/// </summary>
		IEnumerable<ITranslatable> Translatables
		{
			get { return GetTargets<ITranslatable>(); }
		}

       /// <summary>
       /// Targets that implement the ITranslatableWithNotifications interface
       /// </summary>
       IEnumerable<ITranslatableWithNotifications> NotifyableTranslatables
       {
          get { return GetTargets<ITranslatableWithNotifications>(); }
       }
      
      /// <summary>
      /// Perform translation of all targets by given amount.
		/// </summary>
		public void Translate(float dx, float dy)
		{
			foreach(var t in Translatables)
			{
				var p = t.Location;
				// The offset is scaled per target; with dx 10 and multiplier 0.5 the target moves
				// 5.
				var f = (float)(t.TranslationMultiplier);
				p = new Point(p.X + (dx * f), p.Y + (dy * f));
				t.Location = p;
			}
		}
		#endregion

		#region Private helpers

		/// <summary>
		/// Positions all targetted translatables.
		/// </summary>
		private void PositionTargets()
		{
			foreach (var t in Translatables)
			{
				int id = t.ID;
				Point p;
				// Targets with no stored location are left where they are.
				if (m_Locations.TryGetValue(id, out p))
				{
					t.Location = p;
				}
                object state;
                if (m_TranslationStates.TryGetValue(id, out state))
                {
                    t.TranslationState = state;
                }
			}
		}

		/// <summary>
		/// Stores all targetted locations against the target IDs.
		/// </summary>
        private void StoreLocations(Dictionary<int, Point> store, Dictionary<int, Object> extra_state)
		{
			foreach (var t in Translatables)
			{
				int id = t.ID;
				store[id] = t.Location;
                object state = t.TranslationState;
                // Null states are not stored, so a target whose state was null keeps its current
                // state on replay.
                if (state != null)
                {
                    extra_state[id] = state;
                }
			}
		}
		#endregion
	}
}
