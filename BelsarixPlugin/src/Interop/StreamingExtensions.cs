/*
 * Adds BinaryWriter overloads so colours and integer sequences can be streamed in a fixed layout.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace Belsarix.Plugin.Interop
{
    public static class StreamingExtensions
    {
        public static void Write(this BinaryWriter writer, Color colour)
        {
            // The colour is stored as one 32-bit ARGB integer.
            writer.Write(colour.ToArgb());
        }

        public static void Write(this BinaryWriter writer, IEnumerable<int> values)
        {
            // The count is written before the elements so a reader knows how many Int32 values
            // follow; the sequence may be walked once to count it and again to write it.
            int count = values.Count();

            writer.Write(count);

            foreach (int n in values)
                writer.Write(n);
        }
    }
}
