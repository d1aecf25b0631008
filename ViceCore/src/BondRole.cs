/*
 * Names the two sides of a bond and three ordered priorities, Low 0 to High 2, with alias names.
 */
namespace Vice.Core
{
	/// <summary>
	/// Summary description for Role.
	/// </summary>
	public enum BondRole
	{
		Server,
		Client
	}

    public enum BondPriority
    {
        Low = 0,
        Normal = 1,
        High = 2,

        /// <summary>
        /// Equals 3, the count of levels.
        /// </summary>
        NumPriorities = High+1,
        
        HighestPriority = High,
        LowestPriority = Low,

        Min = LowestPriority,
        Max = HighestPriority,
        NORMAL = Normal,
        HIGH = High
    }
}
