namespace Belsarix.Plugin
{
    // Definition of the procedure element interface. This is implemented by connection points,
    // procedures and operators. Declaring this allows the compatibility checker to work
    // consistently with all element types.
    public interface IProcedureElement
    {
        /// <summary>
        /// The shared interface lets the compatibility checker reach the owning procedure for any
        /// element kind.
        /// </summary>
        ProcedureProbe GetProcedure();
        int ProcedureElementID { get; }
    }
}
