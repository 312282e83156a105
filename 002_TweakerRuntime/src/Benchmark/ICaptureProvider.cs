namespace Tweaker.Runtime.Benchmark;

/// <summary>The source of a benchmark capture.</summary>
public interface ICaptureProvider
{
    string Name { get; }

    /// <summary>
    /// The provider reports text progress and should stop when the token is cancelled.
    /// </summary>
    Task<CaptureResult> CaptureAsync(CaptureRequest request, IProgress<string> progress, CancellationToken ct);
}
