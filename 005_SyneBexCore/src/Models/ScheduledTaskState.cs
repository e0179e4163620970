namespace SyneBex.Core.Models
{
    /// <summary>The states of a scheduled task; NotInstalled when the task is not found.</summary>
    public enum ScheduledTaskState
    {
        Disabled = 1,
        Queued = 2,
        Ready = 3,
        Running = 4,
        NotInstalled = 5
    }

    /// <summary>What a click on the task panel offers.</summary>
    public enum ScheduledTaskClickAction
    {
        None,
        RunInUserContext,
        AskRunViaTaskOrUserContext,
        OfferToEndTask
    }

    /// <summary>How often the scheduled task fires.</summary>
    public enum ScheduledTaskFrequency
    {
    }
}
