namespace Glissando
{
    /// <summary>
    /// A key by its semitones above C.
    /// </summary>
    public enum Scale
    {
        C = 0,
        Csharp = 1,
        D = 2,
        Dsharp = 3,
        E = 4,
        F = 5,
        Fsharp = 6,
        G = 7,
        Gsharp = 8,
        A = 9,
        Asharp = 10,
        B = 11
    }
}
