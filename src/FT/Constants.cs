/*
 * Declares one shared string constant whose value is "NSDL".
 */
namespace FT.Constant
{
    public static class Constants
    {
        public const string C_S_NSDL = "NSDL";
    }
}
