/*
 * Shared Enter-key handling for keyboard filters. On an Enter press without Shift, the first
 * target, if it is a TextBox, is made to refuse new lines. On release, focus moves to the next
 * element and the box's original AcceptsReturn is put back. The remembered box and flag are state
 * shared between press and release. RestoreTextBoxState clears them, so calling it again does
 * nothing. Deactivate also restores, so a press with no matching release does not leave the box
 * changed.
 */
namespace Vice.Core.Tools
{
    using System.Windows;
    using System.Windows.Input;
    using System.Linq;
    using System.Windows.Controls;

    internal class KeyboardFilterBase : Augmenter
    {
        private TextBox m_TextBox;
        private bool m_AcceptsReturn;

        private UIElement Element
        {
            get
            {
                // Only the first UIElement target is used; FocusNext needs one to exist, while
                // ChangeTextBoxState copes with none through the as-cast.
                return GetTargets<UIElement>().FirstOrDefault();
            }
        }

        private void FocusNext()
        {
            Element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        protected void CheckEnterPress(Key key)
        {
            if (key == Key.Enter && !IsShift)
            {
                ChangeTextBoxState(accepts_return: false);
            }
        }

        protected void CheckEnterRelease(Key key)
        {
            if (key == Key.Enter && !IsShift)
            {
                FocusNext();
                RestoreTextBoxState();
            }
        }

        public override void Deactivate()
        {
            RestoreTextBoxState();
            base.Deactivate();
        }

        // Use non-standard Enter key handling for key entry devices.
        private void ChangeTextBoxState(bool accepts_return)
        {
            // Restoring first puts back any box still changed by an earlier press. Without it, a
            // second Enter press before release would record false as the original AcceptsReturn.
            RestoreTextBoxState();
            m_TextBox = Element as TextBox;
            if (m_TextBox != null)
            {
                m_AcceptsReturn = m_TextBox.AcceptsReturn;
                m_TextBox.AcceptsReturn = accepts_return;
            }
        }

        private void RestoreTextBoxState()
        {
            if (m_TextBox != null)
            {
                m_TextBox.AcceptsReturn = m_AcceptsReturn;
                m_TextBox = null;
            }
        }
    }
}
