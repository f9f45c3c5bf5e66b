/*
 * Fills a row object's public instance fields from one CSV row by matching column names to field
 * names through reflection; TConfigList creates one T per row and calls Parse on it. The field's
 * type picks which typed CSV getter reads the cell, and a column the table lacks leaves the field
 * at its current value.
 */
using System;
using System.Reflection;

namespace ALVELIA
{
    // a table row that fills each public field with a column of its name, by the field's type
    public class ConfigRowAutoParse
    {
        public virtual void Parse(CSV csv, int row)
        {
            foreach (FieldInfo field in GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                string name = field.Name;
                Type type = field.FieldType;
                // A field with no matching column is skipped, so a subclass may declare fields
                // that a given table does not have.
                if (csv.GetNameIndex(name) == -1)
                {
                    continue;
                }

                if (type == typeof(int))
                {
                    csv.GetRowValue(row, name, out int v);
                    field.SetValue(this, v);
                }
                else if (type == typeof(uint))
                {
                    csv.GetRowValue(row, name, out uint v);
                    field.SetValue(this, v);
                }
                else if (type == typeof(long))
                {
                    csv.GetRowValue(row, name, out long v);
                    field.SetValue(this, v);
                }
                else if (type == typeof(float))
                {
                    csv.GetRowValue(row, name, out float v);
                    field.SetValue(this, v);
                }
                else if (type == typeof(bool))
                {
                    csv.GetRowValue(row, name, out bool v);
                    field.SetValue(this, v);
                }
                else
                {
                    // Every other type is read as text first. Enums match their names ignoring
                    // case, and an enum that does not parse, or a type not handled below, leaves
                    // the field unchanged.
                    csv.GetRowValue(row, name, out string v);
                    if (type == typeof(string))
                    {
                        field.SetValue(this, v);
                    }
                    else if (type.IsEnum && Enum.TryParse(type, v, true, out object e))
                    {
                        field.SetValue(this, e);
                    }
                    else if (type == typeof(StringList))
                    {
                        // A new StringList is made for each row, so no two rows share one list.
                        StringList list = new StringList();
                        list.Parse(v);
                        field.SetValue(this, list);
                    }
                }
            }
        }
    }
}
