/*
 * Tests PitchTest's chord drawing, answer scoring, key holding and naming. Start narrows every
 * choice list to one chord, scale, modifier and octave, starts the test and draws the first chord,
 * so TestChord is fixed before any key is pressed. Each test then presses keys, calls Check and
 * reads TestResult, Pressed or the name strings.
 */
using System.Linq;
using Glissando;
using Xunit;

namespace Glissando.Tests
{
    public class PitchTestTests
    {
        /// <summary>
        /// Chooses as MainViewModel.UpdatePitchTestSettings does, then starts as the test timer's
        /// first tick does.
        /// </summary>
        private static PitchTest Start(Chord chord, Scale scale, ScaleModifier modifier, int octave)
        {
            var test = new PitchTest();
            // Clearing each list before adding one entry makes every draw come from exactly this
            // chord, scale and modifier.
            test.TestChords.Clear();
            test.TestChords.Add(chord);
            test.TestScales.Clear();
            test.TestScales.Add(scale);
            test.TestScaleModifiers.Clear();
            test.TestScaleModifiers.Add(modifier);
            // Equal bounds pin the draw to one octave, which makes the expected note numbers
            // fixed.
            test.MinOctave = octave;
            test.MaxOctave = octave;
            test.Start();
            test.FindNewTestChord();
            return test;
        }

        private static void Press(PitchTest test, params int[] notes)
        {
            foreach (int note in notes)
                test.PressKey(note);
        }

        [Fact]
        public void AnsweringAMinorTriadScoresIt()
        {
            PitchTest test = Start(Chord.MinorTriad, Scale.D, ScaleModifier.Minor, 3);

            // Octave 3 puts D at 50, and a minor triad adds 3 and 7 semitones: 53 and 57.
            Assert.Equal(new[] { 50, 53, 57 }, test.TestChord);
            Assert.Equal("d (triad)", test.TestChordName);

            Press(test, 50, 53, 57);
            Assert.True(test.Check());
            // The first count rises for a correct answer; in this and the next test the last count
            // stays 1 while one chord has been drawn.
            Assert.Equal("1 : 0 / 1", test.TestResult);
        }

        [Fact]
        public void SingleNotesAreScaleDegreesNamedByPitch()
        {
            string[] names = { "E4", "F#4", "G#4", "A4", "B4", "C#5", "D#5" };
            int[] degrees = { 64, 66, 68, 69, 71, 73, 75 };
            PitchTest test = Start(Chord.SingleNote, Scale.E, ScaleModifier.Major, 4);
            // Thirty draws give every degree of the scale a good chance of coming up, and each
            // draw must match its name.
            for (int draw = 0; draw < 30; draw++)
            {
                test.FindNewTestChord();
                // Single throws unless the drawn chord has exactly one note.
                int index = System.Array.IndexOf(degrees, test.TestChord.Single());
                Assert.True(index >= 0, test.TestChord[0] + " is not in E major");
                Assert.Equal(names[index], test.TestChordName);
            }
        }

        [Fact]
        public void OnlyACompleteAnswerIsScoredAndACorrectOneOnce()
        {
            PitchTest test = Start(Chord.MajorThird, Scale.C, ScaleModifier.Major, 4);

            Press(test, 60);
            // One of the two notes of the third is not a full answer, so Check fails without
            // changing any count.
            Assert.False(test.Check());
            Assert.Equal("0 : 0 / 1", test.TestResult);

            Press(test, 63);
            Assert.False(test.Check());
            // 60 and 63 is a minor third, so the complete but wrong answer raises the second
            // count.
            Assert.Equal("0 : 1 / 1", test.TestResult);

            test.ReleaseKey(63, false);
            Press(test, 64);
            Assert.True(test.Check());
            // A second Check on the same correct answer returns false and leaves the counts at 1 :
            // 1.
            Assert.False(test.Check());
            Assert.Equal("1 : 1 / 1", test.TestResult);
        }

        [Fact]
        public void ReleaseWithDontForgetKeepsKeysUntilTheChordIsHeld()
        {
            PitchTest test = Start(Chord.MajorTriad, Scale.C, ScaleModifier.Major, 4);

            Press(test, 60, 64);
            test.ReleaseKey(60, true);
            test.ReleaseKey(64, true);
            // With the flag set, releases are held back while the chord is incomplete, so both
            // keys stay in Pressed.
            Assert.Equal(new[] { 60, 64 }, test.Pressed);

            Press(test, 67);
            Assert.True(test.Check());
            test.ReleaseKey(67, true);
            // Once the full triad has been checked, a flagged release clears all held keys.
            Assert.Empty(test.Pressed);

            Press(test, 60, 64);
            test.ReleaseKey(60, false);
            // Without the flag, the release takes only that key out at once.
            Assert.Equal(new[] { 64 }, test.Pressed);
        }

        [Fact]
        public void NamesUseFlatsOrSharpsAndLowerCaseForMinor()
        {
            var test = new PitchTest();

            Assert.Equal("Db", test.GetScaleName(Scale.Csharp, true));
            Assert.Equal("C#", test.GetScaleName(Scale.Csharp, false));
            // A minor key is written in lower case, and the flag picks the flat spelling of A#.
            Assert.Equal("bb", test.GetScaleName(Scale.Asharp, true, ScaleModifier.Minor));
            // The Blues modifier keeps the upper-case name.
            Assert.Equal("G#", test.GetScaleName(Scale.Gsharp, false, ScaleModifier.Blues));
            // Chord names add the interval label to the root, in lower case for the minor third.
            Assert.Equal("f#m3", test.GetChordName(Chord.MinorThird, Scale.Fsharp));
            Assert.Equal("F#M3", test.GetChordName(Chord.MajorThird, Scale.Fsharp));
        }
    }
}
