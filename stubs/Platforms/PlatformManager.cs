// Stand-in for the host game's platform layer (Platforms.PlatformManager): the signed-in user's name.
// There is no platform service here: the start program sets `instance` with the name to report.
namespace Platforms
{
    public class PlatformManager
    {
        public static PlatformManager instance;

        private readonly string _username;

        public PlatformManager(string username)
        {
            _username = username;
        }

        /// <summary>True once a user name is known.</summary>
        public bool IsInitialised() => _username != null;

        public string GetUsername() => _username;
    }
}
