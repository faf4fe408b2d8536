/*
 * Pairs a data string with a hash string and has no logic of its own.
 */
namespace CALVALIN.Crypto.Classes
{
    public class DataHash
    {
        public DataHash()
        {
        }

        public string Data { get; set; }
        public string Hash { get; set; }
    }
}
