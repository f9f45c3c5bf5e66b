using System.Collections.Generic;

namespace ALVELIA
{
    // a table: tab-separated, the first line names the columns, a T per row
    public class TConfigList<T> where T : ConfigRowAutoParse, new()
    {
        public List<T> values = new List<T>();

        public void LoadContent(string name, string content)
        {
            // Reloading replaces earlier rows rather than appending to them.
            values.Clear();
            CSV csv = new CSV(name, content, '\t');
            for (int i = 0; i < csv.GetRowNum(); i++)
            {
                // A fresh T for each row index, which parses its own fields from csv.
                T row = new T();
                row.Parse(csv, i);
                values.Add(row);
            }
        }
    }
}
