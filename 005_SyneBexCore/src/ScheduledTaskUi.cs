using SyneBex.Core.Models;

namespace SyneBex.Core
{
    /// <summary>
    /// The decisions the task panel takes from a scheduled task's state.
    /// </summary>
    public static class ScheduledTaskUi
    {
        /// <summary>
        /// Only a task that is not installed can be created.
        /// </summary>
        public static bool CanCreate(ScheduledTaskState state)
        {
            return state == ScheduledTaskState.NotInstalled;
        }

        /// <summary>Every installed state, running or not.</summary>
        public static bool CanDelete(ScheduledTaskState state)
        {
            switch (state)
            {
                case ScheduledTaskState.Ready:
                case ScheduledTaskState.Running:
                case ScheduledTaskState.Queued:
                case ScheduledTaskState.Disabled:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Ready can be disabled; Disabled can be enabled.</summary>
        public static bool CanDeactivate(ScheduledTaskState state)
        {
            return state == ScheduledTaskState.Disabled || state == ScheduledTaskState.Ready;
        }

        /// <summary>
        /// The caption matches ShouldEnableWhenToggled: "Enable" exactly when the task is disabled.
        /// </summary>
        public static string DeactivateCaption(ScheduledTaskState state)
        {
            return state == ScheduledTaskState.Disabled ? "Enable" : "Disable";
        }

        public static bool ShouldEnableWhenToggled(ScheduledTaskState state)
        {
            return state == ScheduledTaskState.Disabled;
        }

        /// <summary>
        /// Any state not listed, for example an unknown one, gives None so that a click does
        /// nothing.
        /// </summary>
        public static ScheduledTaskClickAction ClickAction(ScheduledTaskState state)
        {
            switch (state)
            {
                case ScheduledTaskState.NotInstalled:
                case ScheduledTaskState.Disabled:
                    return ScheduledTaskClickAction.RunInUserContext;
                case ScheduledTaskState.Queued:
                case ScheduledTaskState.Ready:
                    // An idle or queued task can run either way, so the user is asked.
                    return ScheduledTaskClickAction.AskRunViaTaskOrUserContext;
                case ScheduledTaskState.Running:
                    return ScheduledTaskClickAction.OfferToEndTask;
                default:
                    return ScheduledTaskClickAction.None;
            }
        }

        /// <summary>A running task blocks a user-context run.</summary>
        public static bool BlocksRunSingleDeviceUserContext(ScheduledTaskState state)
        {
            return state == ScheduledTaskState.Running;
        }

        /// <summary>A task that is not installed or is disabled blocks a run via the task.</summary>
        public static bool BlocksRunSingleDeviceViaTask(ScheduledTaskState state)
        {
            // Running via the task needs an installed and enabled task. A running task does not
            // block this.
            return state == ScheduledTaskState.NotInstalled || state == ScheduledTaskState.Disabled;
        }
    }
}
