/*
 * Wraps one text token and reads it as an integer on every access; content that is not a valid
 * int, such as 1a, null or a number beyond int range, yields 0.
 */
namespace ALVELIA
{
    public class StringVariable
    {
        public string content;
        public int intValue
        {
            get
            {
                int iv = 0;
                if (int.TryParse(content, out iv))
                {
                    return iv;
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
