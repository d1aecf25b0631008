using Vice.Core;
using Vice.Core.Common;


namespace Belsarix.Plugin
{
    // Definition of the Connection Point Highlight Modes
    public enum ConnectionPointHighlights
    {
        /// <summary>
        /// These are the highlight states a connection point can display.
        /// </summary>
        None,
        Hover,
        Compatible,
        CompatibleBlocked,
        Coerce,
        Default,
        Compatible2,
        Chosen2,

        // Other names of the states above.
        Visible = Default,
        Hidden = None,
        Possible = Compatible,
        Targeted = Hover
    }

    // Definition of the Connection Point Highlight Interface
    public interface IConnectionPointHighlight
    {
        ConnectionPointHighlights Highlight { get; set; }
    }
}
