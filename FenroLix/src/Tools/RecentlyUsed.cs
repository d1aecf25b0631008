/*
 * Keeps a list of operator type ids, most recent first, stored in configuration as comma-separated
 * text. The list is loaded lazily on first use, capped at MaxRecentOperators, and saved only when
 * it changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Vice.Core;

using Belsarix.Plugin;

namespace FenroLix.Tools
{
    // A tool to manage the list of last used operators.
    static class RecentlyUsed
    {
        const string OpsConfigKey = "RecentlyPlacedProcedures";

        /// <summary>
        /// Stays null until the first Load. GetRecentOperators returns this same list, not a copy.
        /// </summary>
        static List<int> RecentOperators;

        /// <summary>
        /// The cap is public and can be changed. A new value is applied the next time an id is
        /// added.
        /// </summary>
        public static int MaxRecentOperators = 10;

        public static IList<int> GetRecentOperators()
        {
            Load();
            return RecentOperators;
        }

        public static void AddRecentOperator(int id)
        {
            Load();
            // An id that is already present is not moved to the front, and nothing is saved.
            if (!RecentOperators.Contains(id))
            {
                RecentOperators.Insert(0, id);
                // Trims from the end. For example, 10 stored ids plus a new one gives 11, so the
                // oldest is dropped.
                while (RecentOperators.Count > MaxRecentOperators)
                {
                    RecentOperators.RemoveAt(RecentOperators.Count - 1);
                }
                Save();
            }
        }

        private static void Load()
        {
            if (RecentOperators == null)
            {
                // Splitting with RemoveEmptyEntries turns an empty stored value into an empty
                // list. int.Parse throws if an entry is not a number.
                RecentOperators = Configuration.GetValue(OpsConfigKey, "").Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => int.Parse(s)).ToList();
            }
        }

        private static void Save()
        {
            string[] strings = RecentOperators.Select(i=> i.ToString()).ToArray();
            string str = string.Join(",", strings);
            Configuration.SetValue(OpsConfigKey, str);
        }
    }
}
