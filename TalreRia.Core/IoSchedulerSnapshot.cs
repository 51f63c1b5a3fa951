namespace TalreRia.Core;

public sealed record IoSchedulerSnapshot(
    long QueueBytes,
    double VerifiedMegabytesPerSecond,
    double WriteP50Milliseconds,
    double WriteP95Milliseconds,
    double VerifyP50Milliseconds,
    double VerifyP95Milliseconds,
    int DownloadConcurrency,
    int WriteConcurrency,
    int VerifyConcurrency);
