/*
 * Parses command-line tokens into a map of lowercased keys: "key=value" stores the value, a bare
 * token stores "true", and a token naming a "brun_" .cfg file supplies the instance name under
 * "-i". The first occurrence of each key wins.
 */
using wellevia.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace wellevia.Services
{
    internal class ArgsService : IArgsService
    {
        private readonly Dictionary<string, string> _args;

        internal ArgsService(string[] args)
        {
            _args = new Dictionary<string, string>();

            foreach (string arg in args)
            {
                string[] parts = arg.Split('=');

                switch (parts.Length)
                {
                    case 0: continue;
                    case 1:
                        if (parts[0].IndexOf(".cfg", StringComparison.InvariantCultureIgnoreCase) > -1 &&
                            parts[0].IndexOf("brun_", StringComparison.InvariantCultureIgnoreCase) > -1)
                        {
                            // For example, "C:\run\brun_alpha.cfg" yields "alpha". If nothing is
                            // left after stripping, the token falls through and is stored as a
                            // flag.
                            var instance = Path.GetFileNameWithoutExtension(parts[0]).Replace("brun_", "");
                            if (!string.IsNullOrWhiteSpace(instance))
                            {
                                if (!_args.ContainsKey("-i")) _args.Add("-i", instance);
                                // The token is consumed even when "-i" already exists, so it never
                                // becomes a flag.
                                continue;
                            }
                        }

                        if (_args.ContainsKey(parts[0].ToLowerInvariant())) continue;
                        _args.Add(parts[0].ToLowerInvariant(), "true");
                        continue;

                    case 2:
                        if (!_args.ContainsKey(parts[0].ToLowerInvariant()))
                        {
                            _args.Add(parts[0].ToLowerInvariant(), parts[1]);
                        }
                        break;

                    // Tokens with two or more '=' characters, such as "a=b=c", are dropped.
                    default:
                        continue;
                }
            }
        }

        public string GetArgValue(string argName)
        {
            // Keys were stored lowercased and the lookup matches case exactly, so callers must
            // pass lowercase names.
            if (_args.ContainsKey(argName))
            {
                return _args[argName];
            }

            return null;
        }

        public string GetArgValues()
        {
            return string.Join(" ", _args.Select(x => x.Key));
        }

        public string InstanceName => GetArgValue("-i");
    }
}
