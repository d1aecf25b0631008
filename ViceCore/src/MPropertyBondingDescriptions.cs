using System;
using System.Collections.Generic;

namespace Vice.Core
{
    /// <summary>
    /// Receive-only list of property descriptions; writing throws.
    /// </summary>
    public class MPropertyBondingDescriptions
       : StreamedMessage
    {
        public class BondedPropertyDescription
        {
            public int Handle; // Just send handle for now

            // Name of property
            public string Name;

            // Data value
            public int TypeID;

            // Descriptive text about use of property
            public string Description;

            // Config properties cannot be changed during run-time
            public bool IsConfig;

            // Property can be observed but not changed
            public bool IsReadOnly;

            // Property indicates intended range only, but actual min/max results may be larger
            public bool IsRanged;

            // Hard limit value
            public bool IsLimited;

            // Valid only if IsRanged true -- Minimum and maximum intended values within limits
            public DataValue MinValue; // Value of minimum intended value
            public DataValue MaxValue; // Value of maximum intended value

            // Valid only if IsLimited true -- Absolute minimum and maximum valid values for this property
            public DataValue MinLimit; // Minimum value that will not cause property to clip
            public DataValue MaxLimit; // Maximum value that will not cause property to clip

            // Valid only if IsEnum true
            public bool IsEnum; // Indicates enumerated property
            public bool IsEnumAsRadioButtons; // Enumerated properties represented as radio buttons, default is exclusive-style drop-down
            public bool IsEnumAsFlags;          // Enumerated mask value (multi-choice)
            public string EnumDescription; // Enumeration describe 

            // Treat as section heading
            public bool IsSectionHeading;
        }

        public List<BondedPropertyDescription> Properties { get; private set; }

        public MPropertyBondingDescriptions()
        {
            Properties = new List<BondedPropertyDescription>();
        }

        /// <summary>
        /// Field order is fixed by the wire format. The section heading flag comes before the range
        /// block, and each optional block is present only when its flag is true.
        /// </summary>
        protected override bool Stream(System.IO.BinaryReader reader)
        {
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                var p = new BondedPropertyDescription();
                p.Handle = reader.ReadInt32();
                p.Name = reader.ReadString();
                p.TypeID = reader.ReadInt32();
                p.Description = reader.ReadString();
                p.IsConfig = reader.ReadBoolean();
                p.IsReadOnly = reader.ReadBoolean();
                p.IsSectionHeading = reader.ReadBoolean();

                p.IsRanged = reader.ReadBoolean();
                if (p.IsRanged)
                {
                    p.MinValue = new DataValue(reader);
                    p.MaxValue = new DataValue(reader);
                }

                p.IsLimited = reader.ReadBoolean();
                if (p.IsLimited)
                {
                    p.MinLimit = new DataValue(reader);
                    p.MaxLimit = new DataValue(reader);
                }

                p.IsEnum = reader.ReadBoolean();
                if (p.IsEnum)
                {
                    p.IsEnumAsRadioButtons = reader.ReadBoolean();
                    p.IsEnumAsFlags = reader.ReadBoolean();
                    p.EnumDescription = reader.ReadString();
                }

                Properties.Add(p);
            }
            return true;
        }

        protected override bool Stream(System.IO.BinaryWriter writer)
        {
            throw new NotSupportedException();
        }

    }
}
