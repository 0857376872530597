/*
 * Three states an operation reports: processing, finished or failed.
 */
namespace ElleRia
{
    public enum OperationStatus
    {
        Processing,
        Finished,
        Error
    }
}
