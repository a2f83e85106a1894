/*
 * Defines three states whose implicit underlying values are 0, 1 and 2, in the order declared.
 */
namespace VelneNia.Models
{
    public enum LiveState
    {
        Disconnected,
        Connected,
        Live
    }
}
