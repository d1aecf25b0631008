namespace Belsarix.Plugin
{
    // Definition of what internal state the procedures believe they are in
    public enum ProcedureIs
    {
        Unknown,   // The procedure has no state -- the backend will send us a state in the immediate future

        /// <summary>
        /// Available is implicitly 1; values 2 and above jump straight to 3 and 4, so values sent
        /// by the backend must match these numbers.
        /// </summary>
        Available, // The procedure is available
        Viewable = 3,  // The procedure is available for viewing, but not editing
        Editable = 4,  // The procedure is available for editing

        // The stages callers ask for, each at the level that gives what it needs: the inputs and
        // outputs (and so the default inputs) for a live view, the operators and constants for
        // editing connections, instancing or opening a procedure.
        Baked = Viewable,
        Loaded = Editable,
        OperatorsLoaded = Editable,
        Built = Editable,
        Instrumented = Editable
    }
}
