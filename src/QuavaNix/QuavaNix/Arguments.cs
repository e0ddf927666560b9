using System.Collections.Generic;

namespace QuavaNix
{
    // The restore program's command line: -Key [value] (or /Key), read by key; null when absent.
    public class Arguments
    {
        private readonly Dictionary<string, string> _parameters = new Dictionary<string, string>();

        public Arguments(string[] args)
        {
            string key = null;
            foreach (string arg in args ?? new string[0])
            {
                if (arg.StartsWith("-") || arg.StartsWith("/"))
                {
                    key = arg.TrimStart('-', '/');
                    _parameters[key] = "true";
                }
                else if (key != null)
                {
                    _parameters[key] = arg.Trim('"');
                    key = null;
                }
            }
        }

        public string this[string param]
        {
            get { return _parameters.ContainsKey(param) ? _parameters[param] : null; }
        }

        public int GetCount()
        {
            return _parameters.Count;
        }
    }
}
