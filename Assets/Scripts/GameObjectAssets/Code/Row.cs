using System.Collections.Generic;

namespace ALVELIA
{
    // one line of a CSV table, a value per column
    public class Row
    {
        /// <summary>
        /// Cell text kept as strings, in the table's column order.
        /// </summary>
        public List<string> values;
    }
}
