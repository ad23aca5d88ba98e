/*
 * Names the three kinds of scale: major, minor and blues.
 */
namespace Glissando
{
    public enum ScaleModifier
    {
        Major,
        Minor,
        Blues
    }
}
