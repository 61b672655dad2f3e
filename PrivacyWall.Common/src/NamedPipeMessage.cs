/*
 * Splits a pipe text message into a type and optional data at the first ": ", and joins them back.
 * For example, "Block: a: b" gives type "Block" and data "a: b". ToString leaves out the separator
 * when there is no data, so a bare "Quit" round-trips unchanged.
 */
using System.Linq;

namespace PrivacyWall.Common
{
    public class NamedPipeMessage
    {
        public const string DataSeparator = ": ";

        public NamedPipeMessage(string message)
        {
            // A null message throws here.
            var split = message.Split(new[] {DataSeparator}, System.StringSplitOptions.None);
            Type = split[0];
            if (split.Length < 2)
            {
                Data = string.Empty;
            }
            else if (split.Length == 2)
            {
                Data = split[1];
            }
            else
            {
                // Rejoining the remaining parts keeps later separators inside the data instead of
                // dropping them.
                Data = string.Join(DataSeparator, split.Skip(1));
            }
        }

        public NamedPipeMessage(string type, string message)
        {
            Type = type;
            Data = message;
        }

        public string Type { get; }
        public string Data { get; }
        public bool HasData => !string.IsNullOrEmpty(Data);

        public override string ToString()
        {
            if (!HasData)
            {
                return Type;
            }
            return string.Format("{0}{1}{2}", Type, DataSeparator, Data);
        }
    }
}
