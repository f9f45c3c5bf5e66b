/*
 * Parses delimited text into a header row and data rows, then reads cells by row index and column
 * name with typed conversions. The constructor splits on line breaks only and does no quote
 * handling, so a delimiter inside quotes still splits a cell. Each typed GetRowValue overload goes
 * through the string lookup, which returns an empty string when the row or column is missing; the
 * overload then turns that, or text that does not parse, into a default value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ALVELIA
{
    public class CSV
    {
        string mFileName;
        string[] mHeadNames;
        List<Row> mRows = new List<Row>();

        public CSV(string fileName, string s, char delimiter)
        {
            mFileName = fileName;
            var lines = s.Split('\n');
            // The first line is always taken as the header. Its names are trimmed, which also
            // strips a trailing carriage return from the last one.
            mHeadNames = lines[0].Split(delimiter);
            for(int i = 0; i < mHeadNames.Length; i++)
            {
                mHeadNames[i].Replace("\n", "");
                mHeadNames[i] = mHeadNames[i].Trim();
            }
            for(int i = 1; i < lines.Length; i++)
            {
                // Lines beginning with # and blank lines are skipped. A row whose cell count
                // differs from the header count is dropped without notice, and the cells
                // themselves are not trimmed.
                if(!lines[i].StartsWith("#") && !string.IsNullOrWhiteSpace(lines[i]))
                {
                    string[] columns = lines[i].Split(delimiter);
                    if(columns.Length == mHeadNames.Length)
                    {
                        Row row = new Row();
                        row.values = new List<string>();
                        for(int j = 0; j < columns.Length; j++)
                        {
                            row.values.Add(columns[j]);
                        }
                        mRows.Add(row);
                    }
                }
            }
        }

        public int GetRowNum()
        {
            return mRows.Count;
        }

        public int GetNameIndex(string name)
        {
            for(int i = 0; i < mHeadNames.Length; i++)
            {
                if(mHeadNames[i] == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the raw cell or an empty string. A missing column is logged, except for a column
        /// named id, so a table may leave out that column without an error.
        /// </summary>
        public string GetRowValue(int i, string name)
        {
            if (i < mRows.Count)
            {
                int n = GetNameIndex(name);
                if (n != -1) return mRows[i].values[n];
                else if (name != "id")
                {
                    Debug.LogError(mFileName + "-GetRowValueFailed:" + name);
                }
            }
            return "";
        }

        public void GetRowValue(int i, string name, out string v)
        {
            if (i < mRows.Count)
            {
                // Turns each backslash followed by n into a line break, then strips a trailing
                // carriage return and all leading and trailing double quotes. A cell "x\ny" ending
                // in a carriage return yields x, a line break and y.
                v = GetRowValue(i, name);
                v = v.Replace("\\n", "\n");
                v = v.TrimEnd('\r').TrimStart('"').TrimEnd('"');
            }
            else
            {
                v = "";
            }
            v = v.TrimEnd('\r');
        }

        public void GetRowValue(int i, string name, out uint v)
        {
            try
            {
                if (i < mRows.Count)
                {
                    string sv = GetRowValue(i, name);
                    if (sv == "")
                    {
                        v = 0;
                    }
                    else
                    {
                        // An empty cell gives 0, and text that uint.TryParse rejects, such as -5
                        // or abc, also leaves v at 0.
                        uint.TryParse(sv, out v);
                    }
                }
                else
                {
                    v = 0;
                }
            }
            catch (KeyNotFoundException e)
            {
                Debug.Log("key not found=" + e);
                v = 0;
            }
        }

        public void GetRowValue(int i, string name, out int v, int def = 0)
        {
            try
            {
                if (i < mRows.Count)
                {
                    string sv = GetRowValue(i, name);
                    if (sv == "")
                    {
                        v = def;
                    }
                    else
                    {
                        // An empty or missing cell gives def, but text that fails to parse gives 0
                        // rather than def: with def 5, the text abc yields 0.
                        int.TryParse(sv, out v);
                    }
                }
                else
                {
                    v = def;
                }
            }
            catch (System.Collections.Generic.KeyNotFoundException e)
            {
                Debug.Log("key not found=" + e);
                v = def;
            }
        }

        public void GetRowValue(int i, string name, out float v)
        {
            try
            {
                if (i < mRows.Count)
                {
                    string sv = GetRowValue(i, name);
                    if (sv == "")
                    {
                        v = 0;
                    }
                    else
                    {
                        // Parsing uses the invariant culture with thousands separators allowed, so
                        // 1,234.5 reads as 1234.5 whatever the device locale; failure gives 0.
                        float.TryParse(sv, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out v);
                    }
                }
                else
                {
                    v = 0;
                }
            }
            catch (KeyNotFoundException e)
            {
                Debug.Log("key not found=" + e);
                v = 0;
            }
        }

        public void GetRowValue(int i, string name, out long v)
        {
            try
            {
                if (i < mRows.Count)
                {
                    string sv = GetRowValue(i, name);
                    if (sv == "")
                    {
                        v = 0L;
                    }
                    else
                    {
                        long.TryParse(sv, out v);
                    }
                }
                else
                {
                    v = 0L;
                }
            }
            catch (KeyNotFoundException e)
            {
                Debug.Log("key not found=" + e);
                v = 0L;
            }
        }

        public void GetRowValue(int i, string name, out bool v)
        {
            try
            {
                if (i < mRows.Count)
                {
                    string sv = GetRowValue(i, name);
                    // After lowercasing, any cell that contains true or the digit 1 counts as
                    // true, so TRUE, 1 and 10 all give true, while 0 and an empty cell give false.
                    sv = sv.ToLower();
                    if (sv.Contains("true") || sv.Contains("TRUE") || sv.Contains("1"))
                    {
                        v = true;
                    }
                    else
                    {
                        v = false;
                    }
                }
                else
                {
                    v = false;
                }
            }
            catch (KeyNotFoundException)
            {
                Debug.Log("key not found=" + name);
                v = false;
            }
        }
    }
}
