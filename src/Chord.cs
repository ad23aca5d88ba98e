/*
 * Names a single note, the intervals up to an octave, then triads and seventh chords.
 */
namespace Glissando
{
    public enum Chord
    {
        /// <summary>
        /// SingleNote through PerfectOctave take the values 0 to 12, each equal to its interval in
        /// semitones; for example, PerfectFifth is 7.
        /// </summary>
        SingleNote,
        MinorSecond,
        MajorSecond,
        MinorThird,
        MajorThird,
        PerfectFourth,
        DiminishedFifth,
        PerfectFifth,
        MinorSixth,
        MajorSixth,
        MinorSeventh,
        MajorSeventh,
        PerfectOctave,
        MajorTriad,
        MinorTriad,
        AugmentedTriad,
        DiminishedTriad,
        DiminishedSeventh,
        MinorSeventhChord
    }
}
