// Stand-in for the DirectSp library (not served by any registry here): the context of the API call
// in progress, which the local web server sets for each call.
using System.Threading;

namespace DirectSp
{
    public class DirectSpContext
    {
        private static readonly AsyncLocal<DirectSpContext> _current = new();

        public static DirectSpContext Current
        {
            get => _current.Value;
            set => _current.Value = value;
        }

        public string UserAgent { get; set; }
        public bool IsLocalRequest { get; set; }
    }
}
