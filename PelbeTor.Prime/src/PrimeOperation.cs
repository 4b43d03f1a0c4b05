namespace PelbeTor.Prime;

public static class PrimeOperation
{
    public static async Task<T> ReadyToCommitAsync<T>(Task<T> work, CancellationToken ct)
    {
        // Cancellation is checked only after the complete computation has finished.
        var value = await work;
        ct.ThrowIfCancellationRequested();
        return value;
    }
}
