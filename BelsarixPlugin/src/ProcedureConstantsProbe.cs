/*
 * Holds a procedure's constants as ProcedureConstantProbe children, adds their count to loading
 * statistics at population end, and issues negative new IDs.
 */
namespace Belsarix.Plugin
{
	public class ProcedureConstantsProbe: ProcedureElementsProbe
	{	
		public ProcedureConstantsProbe()
			: base(null, typeof(ProcedureConstantProbe))
		{
		}

		public ProcedureConstantsProbe(ProcedureProbe procedure)
			: base(procedure, typeof(ProcedureConstantProbe))
		{
		}

		public override bool HandlePopulationEnd(MNotifyPopulationEnd message)
		{
			if ( LoadingStats != null )
				LoadingStats.ProcedureConstantCount += Count;

			return base.HandlePopulationEnd(message);
		}

		/// <summary>
		/// Negates the base ID, so a base result of 3 gives -3; the base scan uses absolute values,
		/// so existing negative IDs still count.
		/// </summary>
		public override int GenerateNewID()
		{
			return -base.GenerateNewID();
		}
	}
}
