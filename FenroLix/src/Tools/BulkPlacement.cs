using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using Belsarix.Plugin;

using Vice.Core.Maths;

namespace FenroLix.Tools
{
    /// <summary>
    /// Records which operators of a procedure were pasted and where, so later pastes of the same
    /// group can be offset from it.
    /// </summary>
    internal class BulkPlacement
    {

        #region Fields

        private Int32 m_ProcedureType;
        private List<Int32> m_OperatorIDs;
        private List<Int32> m_OperatorTypes;
        private PointF m_OriginalLocation;
        private PointF m_Location;

        /// <summary>
        /// Shared across instances: these hold the placement chain so successive pastes can follow
        /// each other.
        /// </summary>
        static PointF s_OriginalLocation;
        static BulkPlacement s_PreviousPlacement;
        static BulkPlacement s_CurrentPlacement;

        /// <summary>
        /// Default step when there is no usable earlier placement: 50 units along Y, nothing along
        /// X.
        /// </summary>
        static SizeF s_DefaultPlacementSpacing = new SizeF(0, 50);

        #endregion

        /// <summary>
        /// on creation the placement will have an immovable origin
        /// that is not actually added to the scene. Any calls to 
        /// CaptureLocation will then update the other information
        /// upon success
        /// </summary>
        public BulkPlacement(BulkInventory inventory)
        {
            m_ProcedureType = inventory.GetProcedureTypeID();
            m_OperatorIDs = inventory.GetOperatorIDs();            
            m_OperatorTypes = inventory.GetOperatorTypes();
            CalculateOrigin(inventory.GetOperatorLocations(), out m_OriginalLocation);
        }

        /// <summary>
        /// Compares only procedure type and operator types in order, not operator ids, so a fresh
        /// paste of the same group still matches.
        /// </summary>
        public Boolean IsSamePlacement(BulkPlacement newer_placement)
        {
            if (newer_placement.m_ProcedureType != m_ProcedureType)
                return false;

            if (newer_placement.m_OperatorTypes.Count != m_OperatorTypes.Count)
                return false;

            for (Int32 i = 0; i < m_OperatorTypes.Count; ++i)
                if (m_OperatorTypes[i] != newer_placement.m_OperatorTypes[i])
                    return false;

            return true;
        }

        public Boolean CaptureLocation()
        {
            List<PointF> locations = GatherOperatorLocations();
            // Fails when any pasted operator is no longer found, leaving m_Location unchanged.
            return CalculateOrigin(locations, out m_Location);
        }

        /// <summary>
        /// Example: points (10,40), (30,5), (12,8) give virtual origin (10,5); (12,8) is nearest,
        /// at distance about 3.6, and becomes the origin. With no points the result is false and
        /// origin is (0,0).
        /// </summary>
        private Boolean CalculateOrigin(IEnumerable<PointF> points, out PointF origin)
        {
            // We calculate the origin thus:
            // First find the min x & y values
            Single x = Single.MaxValue, y = Single.MaxValue;

            foreach (PointF point in points)
            {
                x = Math.Min(x, point.X);
                y = Math.Min(y, point.Y);
            }

            // Then create a virtual point that sits at the top
            // left corner of the positional bounding box
            PointF virtualOrigin = new PointF(x, y);

            // Find the point closest geometrically to the 
            // virtual point and assume this is the best 
            // 'visual' origin point
            PointF bestOrigin = new PointF();
            Single bestDistance = Single.MaxValue;

            foreach (PointF point in points)
            {
                Single currentDistance = point.Distance(virtualOrigin);

                if (currentDistance < bestDistance)
                {
                    bestDistance = currentDistance;
                    bestOrigin = point;
                }
            }

            origin = bestOrigin;

            return (bestDistance != Single.MaxValue);
        }

        private List<PointF> GatherOperatorLocations()
        {
            List<PointF> operatorLocations = new List<PointF>();

            ProcedureProbe procedure = BelsarixRoot.Instance.GetLibrary().Directory.FindProcedure(m_ProcedureType);

            if (procedure != null)
            {
                foreach (Int32 operatorID in m_OperatorIDs)
                {
                    // Use the procedure element id, NOT the operator type index
                    ProcedureOperatorProbe foundOperator = procedure.Operators.Cast<ProcedureOperatorProbe>().Where((ProcedureOperatorProbe o) => { return o.ProcedureElementID == operatorID; }).FirstOrDefault();

                    if (foundOperator != null)
                    {
                        operatorLocations.Add(foundOperator.Location);
                    }
                    else
                    {
                        // One missing operator makes the whole set unusable, so an empty list is
                        // returned rather than a partial one.
                        operatorLocations.Clear();
                        break;
                    }
                }
            }

            return operatorLocations;
        }


        /// <summary>
        /// On creation of a new bulk inventory the placement logic must 
        /// be 'reset' this method allows that to occur
        /// </summary>
        public static void ResetPlacementOffset()
        {
            s_OriginalLocation = new PointF();
            s_PreviousPlacement = null;
            s_CurrentPlacement = null;
        }

        /// <summary>
        /// A matching follow-up paste whose previous copy still exists takes the distance that copy
        /// was moved from the one before it, so repeated pastes repeat the user's move. Otherwise
        /// the chain restarts from the new placement with the default spacing.
        /// </summary>
        public static SizeF CalculateNewPlacementOffset(BulkPlacement new_placement, Boolean incremental)
        {
            SizeF offset = new SizeF();
            PointF reference_location = new PointF();

            Boolean is_new_reference = false;

            if ((s_CurrentPlacement != null) && s_CurrentPlacement.IsSamePlacement(new_placement))
            {
                if (s_CurrentPlacement.CaptureLocation())
                {
                    reference_location = s_CurrentPlacement.m_Location;

                    // On the first repeat there is no earlier copy, so the step is measured from
                    // where the source group sat.
                    PointF previous_location = (s_PreviousPlacement != null) ? s_PreviousPlacement.m_Location : s_OriginalLocation;

                    offset = reference_location.Subtract(previous_location);
                    is_new_reference = true;
                }
            }

            if (!is_new_reference)
            {
                offset = s_DefaultPlacementSpacing;
                s_OriginalLocation = new_placement.m_OriginalLocation;
                reference_location = s_OriginalLocation;
                s_PreviousPlacement = null;
                s_CurrentPlacement = new_placement;
            }
            else
            {
                // Shift the chain forward so the next paste measures from this one.
                s_PreviousPlacement = s_CurrentPlacement;
                s_CurrentPlacement = new_placement;
            }

            // Based on whether we are stacking to top or just
            // placed in the current space we need to calculate
            // the 'proper' offset
            PointF root_offset_point = (incremental) ? reference_location : s_OriginalLocation;

            return (reference_location + offset).Subtract(root_offset_point);
        }
    }
}
