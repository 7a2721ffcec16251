using System;

namespace PridaNix.Models
{
    /// <summary>
    /// SQL Server sometimes reports DDL named by <c>Transaction Name</c> while
    /// <c>Operation</c> remains INSERT/UPDATE/DELETE.
    /// </summary>
    public static class DdlTransactionNames
    {
        /// <summary>
        /// Returns true for DDL/truncate transaction names (including <c>DROPOBJ</c>).
        /// </summary>
        public static bool IsDdlName(string? name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            var n = name.Trim();
            return n.StartsWith("CREATE", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("ALTER", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("DROP", StringComparison.OrdinalIgnoreCase)
                || n.Equals("DROPOBJ", StringComparison.OrdinalIgnoreCase)
                || n.StartsWith("TRUNCATE", StringComparison.OrdinalIgnoreCase);
        }
    }
}
