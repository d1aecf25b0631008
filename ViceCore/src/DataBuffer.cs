/*
 * Holds message bytes as a list of separately allocated blocks: ReserveBlock appends a zeroed
 * array that the caller fills in place, and GetUnifiedBlock later returns any range across blocks
 * as one contiguous array. Blocks keep the order in which they were reserved.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Vice.Core
{
    public class DataBuffer
    {
        List<byte[]> m_Blocks = new List<byte[]>();

        public byte[] ReserveBlock(int count)
        {
            // The returned array is the stored block itself, so writes to it change the buffer's
            // contents.
            var new_block = new byte[count];
            m_Blocks.Add(new_block);
            return new_block;
        }

        public void Clear()
        {
            m_Blocks.Clear();
        }

        /// <summary>
        /// Recomputed by summing block lengths on every call.
        /// </summary>
        public int TotalSize
        {
            get
            {
                return m_Blocks.Select(b => b.Length).Sum();
            }
        }

        public int BlockCount
        {
            get
            {
                return m_Blocks.Count;
            }
        }

        public int GetBlockSize(int index)
        {
            return m_Blocks[index].Length;
        }

        public byte[] GetBlock(int index)
        {
            return m_Blocks[index];
        }

        /// <summary>
        /// A req_length of -1 means up to the end, and longer lengths are cut at the end; a start
        /// outside 0..TotalSize throws. When the range is exactly one whole block, that block
        /// itself is returned rather than a copy, and a zero-length range returns null.
        /// </summary>
        public byte[] GetUnifiedBlock(int req_start = 0, int req_length = -1)
        {
            var user_start = req_start;
            var user_length = req_length;

            var total_length = TotalSize;

            if (user_start < 0 || user_start > total_length)
            {
                throw new ArgumentOutOfRangeException("req_start", "Offset " + req_start + " outside total buffer length of " + total_length);
            }

            if (user_length == -1)
            {
                user_length = total_length - user_start;
            }

            user_length = Math.Min(user_length, total_length - user_start);

            byte[] buffer = null;
            var user_end = user_start + user_length;

            var curr_data_offset = 0;
            var curr_mem_start = 0;

            // Example: blocks of 4 and 6 bytes, start 2, length 5, so the end is 7: the first
            // block supplies its bytes 2..3, the second its bytes 0..2, filling a new 5-byte
            // array.
            for (int blocks_processed = 0; user_start < user_end && blocks_processed < m_Blocks.Count; ++blocks_processed)
            {
                var data = m_Blocks[blocks_processed];
                var data_end = curr_data_offset + data.Length;
                if (user_start < data_end)
                {
                    // Needed since user could request partial of the currect block and the rest in the next block
                    if (buffer == null)
                    {
                        if (req_start == curr_data_offset && user_length == data.Length)
                        {
                            return data;
                        }
                        else
                        {
                            buffer = new byte[user_length];
                        }
                    }

                    var length_to_copy = Math.Min(user_end, data_end) - user_start;
                    if (length_to_copy > 0)
                    {
                        for (int i = 0; i < length_to_copy; i++)
                        {
                            buffer[curr_mem_start++] = data[user_start - curr_data_offset + i];
                        }
                    }
                    user_start = data_end;
                }
                curr_data_offset = data_end;
            }

            return buffer;

        }
    }
}
