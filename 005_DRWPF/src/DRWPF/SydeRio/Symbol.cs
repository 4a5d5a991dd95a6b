/*
 * Symbol kinds: None, three families each with _2 and _1 variants, and six Rest values.
 */
namespace DRWPF.SydeRio
{
    public enum Symbol
    {
        None,
        o, o_2, o_1,
        x, x_2, x_1,
        triangle, triangle_2, triangle_1,
        Rest1,Rest2,Rest4,Rest8,Rest16,Rest32
    }
}
