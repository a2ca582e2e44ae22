/*
 * Awaits the migration to completion, then each read in the given order, one after another. An
 * exception from any step skips all the steps after it and propagates to the caller.
 */
namespace rallezo.Utilities;

/// <summary>
/// What the boot does, in the order it has to be done in: the migration first, the reads of what it migrated after it.
/// </summary>
public static class StartupSteps
{
    /// <summary> The migration comes fully first, then each read in turn. </summary>
    public static async Task MigrateThenReadAsync(Func<Task> migrate, IEnumerable<Func<Task>> reads)
    {
        await migrate();

        foreach (var read in reads)
            await read();
    }
}
