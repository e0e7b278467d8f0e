using System;
using System.Linq;

namespace IxlaVo.AspNetCore.Services
{
    /// <summary>
    /// A row's place in the recursive content query, read from a path such as "/12/3/".
    /// </summary>
    public class Hid
    {
        private readonly string _path;

        public Hid(string path)
        {
            _path = path ?? string.Empty;
        }

        /// <summary>
        /// The last number of the path.
        /// </summary>
        public long OrderValue => long.TryParse(_path.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault(), out var n) ? n : 0;

        public bool IsDescendantOf(Hid hid)
        {
            return _path.StartsWith(hid._path, StringComparison.Ordinal);
        }
    }
}
