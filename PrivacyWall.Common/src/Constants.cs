/*
 * Shared pipe name, command and reply strings for inter-process messaging, plus the UTF-8 encoding
 * for pipe message text.
 */
using System.Text;

namespace PrivacyWall.Common
{
    public static class Constants
    {
        public const string NamedPipeName = "PrivacyWallNamedPipe";
        public const string QuitCommand = "Quit";

        public const string SuccessResponse = "OK";
        public const string ErrorResponse = "Error";

        /// <summary>
        /// Pass this explicitly to NamedPipeService, which otherwise uses UTF-16; both ends must
        /// use the same encoding.
        /// </summary>
        public static Encoding NamedPipesMessageEncoding
        {
            get { return Encoding.UTF8; }
        }
    }
}
