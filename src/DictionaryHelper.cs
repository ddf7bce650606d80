/*
 * Maps each header to its zero-based position in the list.
 */
using System.Collections.Generic;

namespace BIMBook
{
    public static class DictionaryHelper
    {
        public static Dictionary<string,int> DictionaryFromHeaders(List<string> Headers)
        {
            Dictionary<string, int> returnedDict = new Dictionary<string, int>();
            int counter = 0;
            foreach (string header in Headers)
            {
                // Nulls are skipped but still counted, so [A, null, B] gives A:0, B:2. A repeated
                // header makes Add throw.
                if (header != null)
                returnedDict.Add(header, counter);
                counter++;
            }
            return returnedDict;
        }
    }
}
