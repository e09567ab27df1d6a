using System.Globalization;
using System.Resources;

namespace Agilent.B1500.Nls
{
    /// <summary>
    /// The string table's entry for a key, formatted with its arguments.
    /// </summary>
    public class NlsMessage
    {
        private static readonly ResourceManager resources = new ResourceManager(typeof(NlsMessage));

        private readonly string key;
        private readonly object[] args;

        public NlsMessage(string key, params object[] args)
        {
            this.key = key;
            this.args = args;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.CurrentCulture, resources.GetString(key), args);
        }
    }
}
