/*
 * Checks that a task owner keeps its exclusive file lease while a write begun before disposal is
 * open. Disposal refuses new writes, and the lease cannot be reopened until that write ends. A new
 * owner over the freed lease gets a different generation.
 */
using SydeTor.Coding;
using SydeTor.Abstractions.Scheduling;

namespace MileVan.Tests.Coding;

public sealed class CodingTaskOwnerTests
{
    [Fact]
    public void The_owner_lock_is_held_until_the_owner_and_its_open_writes_are_done()
    {
        var file = Path.Combine(Path.GetTempPath(), "owner-" + Guid.NewGuid().ToString("N") + ".lock");
        try
        {
            var owner = new CodingTaskOwner("task-1", ExclusiveFileLease.TryOpen(file)!);
            var write = owner.BeginWrite();
            owner.Dispose();

            Assert.Throws<ObjectDisposedException>(() => owner.BeginWrite());
            Assert.Null(ExclusiveFileLease.TryOpen(file));
            write.Dispose();
            using var next = ExclusiveFileLease.TryOpen(file);
            Assert.NotNull(next);
            Assert.NotEqual(owner.Generation, new CodingTaskOwner("task-1", next!).Generation);
        }
        finally { File.Delete(file); }
    }
}
