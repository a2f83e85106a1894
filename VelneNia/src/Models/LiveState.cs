using System.Runtime.CompilerServices;
using System.Text.Json;

namespace VelneNia.Models
{
    public enum LiveState
    {
        /// <summary>
        /// Listed first, so it is the default zero value.
        /// </summary>
        Disconnected,
        Connected,
        Live
    }
}
