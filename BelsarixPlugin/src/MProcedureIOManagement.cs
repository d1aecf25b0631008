using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

using Sharp3D.Math.Core;

using Vice.Core;

namespace Belsarix.Plugin
{
    /// <summary>
    /// Procedure IO template management command. Allows the end user to add or remove
    /// IO templates.
    /// </summary>
    class MProcedureIOManagement : MRemoteCommand
    {
        /// <summary>
        /// Available management options.
        /// </summary>
        public enum Operations : int
        {
            /// <summary>
            /// These values go on the wire as ints; their order must match the engine.
            /// </summary>
            Add,
            Remove,
            Rename
        }

        /// <summary>
        /// IO operation destination.
        /// </summary>
        public enum Targets : int
        {
            /// <summary>
            /// Kept in the same order as MProcedureIORearrangement.Targets.
            /// </summary>
            Output,
            Input
        }

        /// <summary>
        /// Message constructor.
        /// </summary>
        public MProcedureIOManagement()
        {
        }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="io">IO operation target.</param>
        /// <param name="id">IO n^{th} order index ID.</param>
        public MProcedureIOManagement(Targets io, int id)
        {
            Target = io;
            // The operation is fixed by which constructor is used: two arguments remove, three
            // rename, five add.
            Operation = Operations.Remove;
            ID = id;
            Index = 0;
        }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="io">IO operation target.</param>
        /// <param name="id">IO n^{th} order index ID.</param>
        /// <param name="name">New operation name.</param>
        public MProcedureIOManagement(Targets io, int id, string name)
        {
            Target = io;
            Operation = Operations.Rename;
            ID = id;
            Name = name;
            Index = 0;
        }

        /// <summary>
        /// Message constructor.
        /// </summary>
        /// <param name="io">IO operation target.</param>
        /// <param name="id">IO n^{th} order index ID.</param>
        /// <param name="name">IO data name.</param>
        /// <param name="type">IO data type</param>
        /// <param name="index">IO n^{th} order index.</param>
        public MProcedureIOManagement(Targets io, int id, string name,
            DataType type, int index = -1)
        {
            Target = io;
            Operation = Operations.Add;
            ID = id;
            Name = name;
            Type = type;
            // An index of -1 is the default when the caller gives no position.
            Index = index;
        }

        /// <summary>
        /// Operation type.
        /// </summary>
        public Operations Operation
        {
            get;
            private set;
        }

        /// <summary>
        /// IO operation type.
        /// </summary>
        public Targets Target
        {
            get;
            private set;
        }

        /// <summary>
        /// N^{th} ID index of target.
        /// </summary>
        public int ID
        {
            get;
            private set;
        }

        /// <summary>
        /// N^{th} order of targets to add.
        /// </summary>
        public int Index
        {
            get;
            private set;
        }

        /// <summary>
        /// Get the IO target name.
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Get the IO target data type.
        /// </summary>
        public DataType Type
        {
            get;
            private set;
        }


        // StreamedMessage

        /// <summary>
        /// Serialise the command.
        /// </summary>
        /// <param name="writer">Binary stream to serialise to.</param>
        /// <returns>True on success.</returns>
        protected override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer)) return false;

            int otype = (int)Operation;
            writer.Write(otype);
            int btype = (int)Target;
            writer.Write(btype);
            writer.Write(ID);

            // Remove writes only operation, target and ID; rename adds the name; add also writes
            // the type and index. The reader must follow the same branching.
            if (Operation != Operations.Remove)
            {
                writer.Write(Name);
            }

            if (Operation == Operations.Add)
            {
                Type.Serialise(writer);
                writer.Write(Index);
            }

            return true;
        }


        // object

        /// <summary>
        /// Debug string.
        /// </summary>
        /// <returns>Debug string.</returns>
        public override string ToString()
        {
            switch (Operation)
            {
            case Operations.Add:
                return string.Format("{0} procedure {1} {2} as {3} '{4}' (index {5})",
                    Operation, Target, ID, Type, Name, Index);
            case Operations.Remove:
                return string.Format("{0} procedure {1} {2}",
                    Operation, Target, ID);
            case Operations.Rename:
                return string.Format("{0} procedure {1} {2} to '{3}'",
                    Operation, Target, ID, Name);
            }
            // Reached only if Operation holds a value outside the enum.
            throw new ApplicationException("Unknown operation type " + Operation);
        }
    }


}
