namespace PRILERO.Core.Classification;

/// <summary>The server's report of how far it got building its categories, as sent to its clients.</summary>
public sealed class ServerStageState
{
    public ServerStageState(string session, long sequence, ServerStageCondition condition, ServerStage stage, string failure, long retryAtUnixSeconds)
    {
        Session = session;
        Sequence = sequence;
        Condition = condition;
        Stage = stage;
        Failure = failure;
        RetryAtUnixSeconds = retryAtUnixSeconds;
    }

    public string Session { get; }
    public long Sequence { get; }
    public ServerStageCondition Condition { get; }
    public ServerStage Stage { get; }
    public string Failure { get; }
    public long RetryAtUnixSeconds { get; }
}
