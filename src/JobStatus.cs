/*
 * Lifecycle states of a job, ending completed, faulted or canceled.
 */
namespace P_Engine
{
    public enum JobStatus
    {
        Created,
        Running,
        Completed,
        Faulted,
        Canceled
    }
}
