/*
 * Holds a business rule as two public strings, src and script, with no behaviour of its own.
 */
namespace Policy
{
    public class BizRule
    {
        public string src;
        public string script;
    }
}
