/*
 * Immutable summary of one goal store directory: inventory size, body log count and bytes, and the
 * stray files found there.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
namespace MileVan.Hosting.Goals
{
        public sealed record GoalStoreInventoryReport(
                string Directory,
                long InventoryBytes,
                int BodyLogs,
                long BodyLogBytes,
                IReadOnlyList<GoalStoreFile> Stray)
        {
                /// <summary>
                /// Summed again on every read, with no caching; an empty Stray list gives 0.
                /// </summary>
                public long StrayBytes => Stray.Sum(file => file.Bytes);
    }
}
