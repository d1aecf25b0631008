/*
 * Tracks unsaved changes as a signed counter: zero means clean, positive counts edits and redos
 * ahead of the saved point, and negative counts undos behind it. Listeners get IsDirty and IsClean
 * change events only when the counter crosses the clean boundary. Each such crossing also sets one
 * of two static flags that all instances share, which CheckGlobalChanges reads and clears.
 */
using System;
using System.ComponentModel;
using System.Windows;

namespace Commands2
{
    public class DirtyFlag : IDirtyFlag
    {
        public enum Operation
        {
            Edit,
            Undo,
            Redo,
            Load,
            Save,

            // Other names of Edit.
            Data = Edit,
            DataEdit = Edit
        }


        private int m_State;


        private const int CLEAN_STATE = 0;
        /// <summary>
        /// Equals -1073741824, far enough below zero that the undos and redos that follow an edit
        /// made from a negative state stay far from clean.
        /// </summary>
        private const int UNCLEANABLE_STATE = unchecked((int)0xC0000000);
        private const int EDIT_JUST_DIRTIED_STATE = 1;
        private const int UNDO_JUST_DIRTIED_STATE = -1;
        private const int REDO_JUST_DIRTIED_STATE = +1;



        public bool IsDirty
        {
            get { return m_State != CLEAN_STATE; }
        }
        public bool IsClean { get { return m_State == CLEAN_STATE; } }

        private static bool SomethingDirtied = false;
        private static bool SomethingCleaned = false;
        /// <summary>
        /// Returns 1 if some flag turned clean since the last call and -1 if some flag turned
        /// dirty, with -1 winning when both happened, and 0 otherwise; both flags are reset.
        /// </summary>
        public static int CheckGlobalChanges()
        {
            int allState = 0;
            if (SomethingCleaned)
            {
                allState = 1;
                SomethingCleaned = false;
            }
            if (SomethingDirtied)
            {
                allState = -1;
                SomethingDirtied = false;
            }
            return allState;
        }





        public event PropertyChangedEventHandler PropertyChanged;



        public override string ToString()
        {
            string desc = IsDirty ? "Dirty" : "Clean";
            return String.Format("{0} ({1})", desc, m_State);
        }





        public void Modify(Operation operation = Operation.Edit)
        {
            switch (operation)
            {
                case Operation.Edit: 
                    {
                        // An edit made after undoing past the save point puts the saved state out
                        // of reach: for example, state -2 becomes 0xC0000000 and then -1073741823,
                        // still dirty and with no event.
                        if (m_State < CLEAN_STATE)
                        {
                            m_State = UNCLEANABLE_STATE;
                        }
                        m_State++;
                        if (m_State == EDIT_JUST_DIRTIED_STATE)
                        {
                            NPC();
                        }
                    }
                    break;

                case Operation.Undo:
                    {
                        --m_State;
                        // Events fire only at the boundary: 1 to 0 returns to clean, and 0 to -1
                        // is the first undo past the saved point.
                        if (m_State == CLEAN_STATE || m_State == UNDO_JUST_DIRTIED_STATE)
                        {
                            NPC();
                        }
                    }
                    break;

                case Operation.Redo:
                    {
                        ++m_State;
                        if (m_State == CLEAN_STATE || m_State == REDO_JUST_DIRTIED_STATE)
                        {
                            NPC();
                        }
                    }
                    break;

                case Operation.Load:
                    {
                        // Load and Save both reset the counter to clean, and raise events only if
                        // the flag was dirty.
                        if (IsDirty)
                        {
                            m_State = CLEAN_STATE;
                            NPC();
                        }
                    }
                    break;

                case Operation.Save:
                    {
                        if (IsDirty)
                        {
                            m_State = CLEAN_STATE;
                            NPC();
                        }
                    }
                    break;
            }
        }



        private void NPC()
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs("IsDirty"));
                PropertyChanged(this, new PropertyChangedEventArgs("IsClean"));
            }
            if (IsDirty)
            {
                SomethingDirtied = true;
            }
            else if (IsClean)
            {
                SomethingCleaned = true;
            }
        }
    }
}
