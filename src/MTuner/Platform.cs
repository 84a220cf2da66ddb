/*
 * Lists the supported platforms as uint-backed values from zero to three.
 */
namespace MTuner
{
    internal enum Platform : uint
    {
        McLaren = 0x000,
        PorscheMG1 = 0x001,
        PorscheSDI21 = 0x002,
        PorschePDKI = 0x003
    }
}
