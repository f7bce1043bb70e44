using System.Collections.Generic;

namespace Brarelor.Cowbell
{
    /// <summary>
    /// Represents a C# specialization of the List class that allows only unique values.
    /// </summary>
    public class DistinctList : List<string>
    {
        /// <summary>
        /// This hides List.Add rather than overriding it. Calls through a List&lt;string&gt;
        /// reference, or through AddRange or Insert, skip this duplicate check.
        /// </summary>
        public void Add(string s) {
            if (!Contains(s)) {
                base.Add(s);
            }
        }
    }
}
