// Stand-in for the VALRELIO runtime platform: its runtime state, which the host sets when it starts.
namespace VALRELIO.Runtime.Core
{
    public static class RuntimeManager
    {
        public static bool IsStarted { get; set; }
    }
}
