using System.Windows;

using Vice.Core;
using Vice.Core.Common;


namespace Belsarix.Plugin
{
    // Definition of the interface that elements must implement to allow repositioning of children via user override
    public interface ITranslatable
    {
        /// <summary>
        /// Implementers report bounds and translation limits so a drag can be clamped between the
        /// minimum and maximum.
        /// </summary>
        int ID { get; }

        Point Location { get; set; }
        /// <summary>
        /// Opaque state kept by the translating code for the duration of a drag.
        /// </summary>
        object TranslationState { get; set; }

        Rect Bounds { get; }
        /// <summary>
        /// This scales the raw drag delta for the element.
        /// </summary>
        double TranslationMultiplier { get; }

        Point MinimumTranslation { get; }
        Point MaximumTranslation { get; }
    }

    // Definition of the interface that elements can optionally implement to be informed of the start and end of a translation
    public interface ITranslatableWithNotifications : ITranslatable
    {
        /// <summary>
        /// Called once at the start and once at the end of each translation.
        /// </summary>
        void NotifyBeginTranslation();
        void NotifyEndTranslation();
    }
}
