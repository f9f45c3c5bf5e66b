/*
 * Splits a string into non-empty tokens, each wrapped as a StringVariable, either on the
 * characters | ; = or on one given separator. Parse appends to variables without clearing it, so a
 * second call adds to the first result, while initContent keeps only the last input.
 */
using System;
using System.Collections.Generic;

namespace ALVELIA
{
    public class StringList
    {
        public List<StringVariable> variables = new List<StringVariable>();
        public string initContent = "";
        public void Parse(string content)
        {
            initContent = content;
            string[] values = content.Split(new char[] { '|', ';', '=' });
            foreach (var a in values)
            {
                if (!string.IsNullOrEmpty(a))
                {
                    StringVariable v = new StringVariable();
                    v.content = a;
                    variables.Add(v);
                }
            }
        }

        public void Parse(string content, char separator)
        {
            initContent = content;
            // Empty pieces are dropped, so 1..2 split on a dot yields just the two tokens 1 and 2.
            string[] values = content.Split(separator);
            foreach (var a in values)
            {
                if (!string.IsNullOrEmpty(a))
                {
                    StringVariable v = new StringVariable();
                    v.content = a;
                    variables.Add(v);
                }
            }
        }
    }
}
