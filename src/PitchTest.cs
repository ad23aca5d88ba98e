/*
 * Runs a pitch-recognition quiz in which a random target, either one note from a scale or an
 * interval or chord on a root, is held as an array of note numbers with a display name.
 * FindNewTestChord draws the chord type, root, scale modifier and octave from the configured
 * lists, builds the target, and clears the held keys. PressKey and ReleaseKey maintain the Pressed
 * list, and Check compares it with TestChord, scoring each target at most once as correct through
 * CorrectChordPressed. Start zeroes the counters before a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Glissando
{
    public class PitchTest
    {
        public int Count { get; set; }
        public int CorrectCount { get; set; }
        public int IncorrectCount { get; set; }
        /// <summary>
        /// Set by Check after a correct answer and cleared by FindNewTestChord, so a target is only
        /// scored as correct once.
        /// </summary>
        public bool CorrectChordPressed { get; set; }

        /// <summary>
        /// These three lists are the pools FindNewTestChord draws from; an empty pool falls back to
        /// SingleNote, C or Major.
        /// </summary>
        public List<Chord> TestChords { get; private set; }
        public List<Scale> TestScales { get; private set; }
        public List<ScaleModifier> TestScaleModifiers { get; private set; }
        public int MinOctave { get; set; }
        public int MaxOctave { get; set; }
        /// <summary>
        /// Null until the first FindNewTestChord, and Check and ReleaseKey treat null as no target.
        /// </summary>
        public int[] TestChord { get; private set; }
        public string TestChordName { get; set; }

        private Random randomizer = new Random();

        /// <summary>
        /// Holds each currently held note once, because PressKey ignores repeats.
        /// </summary>
        public List<int> Pressed = new List<int>();

        public PitchTest()
        {
            TestChord = null;
            TestChords = new List<Chord>();
            TestScales = new List<Scale>();
            TestScaleModifiers = new List<ScaleModifier>();

            TestChords.Add(Chord.SingleNote);
            TestChords.Add(Chord.MajorTriad);
            TestChords.Add(Chord.MinorTriad);

            // No scale modifiers are added, so by default every single note is drawn from the
            // major scale.
            TestScales.Add(Scale.C);

            // Equal bounds mean every target is placed in octave 4.
            MinOctave = 4;
            MaxOctave = 4;
        }

        public void Start()
        {
            CorrectCount = 0;
            IncorrectCount = 0;
            Count = 0;
        }

        public string GetScaleName(Scale s, bool flat, ScaleModifier modifier)
        {
            // Lowercasing marks minor roots, so "C#" becomes "c#".
            string result = GetScaleName(s, flat);
            if (modifier == ScaleModifier.Minor) result = result.ToLower();
            return result;
        }

        public string GetScaleName(Scale s, bool flat)
        {
            switch (s)
            {
                case Scale.C:
                case Scale.D:
                case Scale.E:
                case Scale.F:
                case Scale.G:
                case Scale.A:
                case Scale.B:
                    return s.ToString();
                case Scale.Csharp:
                    if (flat) return "Db";
                    return "C#";
                case Scale.Dsharp:
                    if (flat) return "Eb";
                    return "D#";
                case Scale.Fsharp:
                    if (flat) return "Gb";
                    return "F#";
                case Scale.Gsharp:
                    if (flat) return "Ab";
                    return "G#";
                case Scale.Asharp:
                    if (flat) return "Bb";
                    return "A#";
            }

            // Unmatched values give null.
            return null;
        }

        public string GetChordName(Chord c, Scale s)
        {
            // Names are always spelled with sharps here, so the flat option is never used by chord
            // names.
            string scale = GetScaleName(s, false);
            string scaleMin = GetScaleName(s, false, ScaleModifier.Minor);

            switch (c)
            {
                case Chord.SingleNote:
                    return scale;
                case Chord.MinorSecond:
                    // Minor intervals and the minor triad use the lowercased root, while
                    // MinorSeventhChord keeps the uppercase root and relies on the "m7" suffix.
                    return scaleMin + "m2";
                case Chord.MajorSecond:
                    return scale + "M2";
                case Chord.MinorThird:
                    return scaleMin + "m3";
                case Chord.MajorThird:
                    return scale + "M3";
                case Chord.PerfectFourth:
                    return scale + "P4";
                case Chord.DiminishedFifth:
                    return scale + "TT";
                case Chord.PerfectFifth:
                    return scale + "P5";
                case Chord.MinorSixth:
                    return scaleMin + "m6";
                case Chord.MajorSixth:
                    return scale + "M6";
                case Chord.MinorSeventh:
                    return scaleMin + "m7";
                case Chord.MajorSeventh:
                    return scale + "M7";
                case Chord.PerfectOctave:
                    return scale + "P8";
                case Chord.MajorTriad:
                    return scale + " (triad)";
                case Chord.MinorTriad:
                    return scaleMin + " (triad)";
                case Chord.AugmentedTriad:
                    return scale + "aug (triad)";
                case Chord.DiminishedTriad:
                    return scale + "dim (triad)";
                case Chord.DiminishedSeventh:
                    return scale + "dim7 (seventh)";
                case Chord.MinorSeventhChord:
                    return scale + "m7 (seventh)";

            }
            return "";
        }

        public int[] GetChord(Chord c, Scale s, int octave)
        {
            // Returns a chord by number of semitones up

            //  0 = C
            //  1 = C#
            //  2 = D
            //  3 = D#
            //  4 = E
            //  5 = F
            //  6 = F#
            //  7 = G
            //  8 = G#
            //  9 = A
            // 10 = A#
            // 11 = B
            // 12 = C

            int firstNote = (octave+1)*12 + (int)s;

            // Each case adds fixed semitone offsets to the root, in ascending order. For example,
            // MajorTriad from 60 gives 60, 64, 67.
            switch (c)
            {
                case Chord.SingleNote:
                    return new int[] { firstNote };
                case Chord.MinorSecond:
                    return new int[] { firstNote, firstNote + 1 };
                case Chord.MajorSecond:
                    return new int[] { firstNote, firstNote + 2 };
                case Chord.MinorThird:
                    return new int[] { firstNote, firstNote + 3 };
                case Chord.MajorThird:
                    return new int[] { firstNote, firstNote + 4 };
                case Chord.PerfectFourth:
                    return new int[] { firstNote, firstNote + 5 };
                case Chord.DiminishedFifth:
                    return new int[] { firstNote, firstNote + 6 };
                case Chord.PerfectFifth:
                    return new int[] { firstNote, firstNote + 7 };
                case Chord.MinorSixth:
                    return new int[] { firstNote, firstNote + 8 };
                case Chord.MajorSixth:
                    return new int[] { firstNote, firstNote + 9 };
                case Chord.MinorSeventh:
                    return new int[] { firstNote, firstNote + 10 };
                case Chord.MajorSeventh:
                    return new int[] { firstNote, firstNote + 11 };
                case Chord.PerfectOctave:
                    return new int[] { firstNote, firstNote + 12 };
                case Chord.MajorTriad:
                    return new int[] { firstNote, firstNote + 4, firstNote + 7 };
                case Chord.MinorTriad:
                    return new int[] { firstNote, firstNote + 3, firstNote + 7 };
                case Chord.AugmentedTriad:
                    return new int[] { firstNote, firstNote + 4, firstNote + 8 };
                case Chord.DiminishedTriad:
                    return new int[] { firstNote, firstNote + 3, firstNote + 6 };
                case Chord.DiminishedSeventh:
                    return new int[] { firstNote, firstNote + 3, firstNote + 6, firstNote + 9 };
                case Chord.MinorSeventhChord:
                    return new int[] { firstNote, firstNote + 3, firstNote + 7, firstNote + 10 };

            }
            return null;
        }

        public void FindNewTestChord()
        {

            // Find a new chord that's different than the last, to avoid duplicates.
            for (int i = 0; i < 10; i++)
            {
                Chord c = Chord.SingleNote;
                if (TestChords.Count > 0) c = TestChords[randomizer.Next(TestChords.Count)];

                Scale s = Scale.C;
                if (TestScales.Count > 0) s = TestScales[randomizer.Next(TestScales.Count)];

                ScaleModifier sm = ScaleModifier.Major;
                if (TestScaleModifiers.Count > 0) sm = TestScaleModifiers[randomizer.Next(TestScaleModifiers.Count)];

                // Next(MaxOctave - MinOctave + 1) returns 0 through the span, so both bounds can
                // be drawn. With the default 4 and 4 this is always 4.
                int o = MinOctave + randomizer.Next(MaxOctave - MinOctave + 1);

                int[] chord;
                if (c == Chord.SingleNote)
                {
                    // Single notes get a name with an octave, such as "E4", from the note number
                    // itself. Chords get a root-based name with no octave.
                    chord = GetSingleNote(s, sm, o);
                    TestChordName = GetSingleNoteName(chord[0]);
                }
                else
                {
                    chord = GetChord(c, s, o);
                    TestChordName = GetChordName(c, s);
                }

                // The comparison is order-sensitive, but both builders produce notes in a fixed
                // ascending order, so the same draw always compares equal.
                if (!AreChordsEqual(chord, TestChord))
                {
                    TestChord = chord;
                    break;
                }
            }

            // Starting a new target discards held keys, counts one more question, and re-enables
            // scoring.
            Pressed.Clear();
            Count++;
            CorrectChordPressed = false;
        }

        private bool AreChordsEqual(int[] a, int[] b)
        {
            // A null side never matches, so the first target is always accepted.
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i]) return false;
            }
            return true;
        }

        private string GetSingleNoteName(int p)
        {
            // Reverses the note-number formula. 61 gives 61 % 12 = 1 ("C#") and 61 / 12 - 1 = 4,
            // so the result is "C#4".
            int noteInOctave = p % 12;
            int octave = (p / 12) - 1;
            string[] names = { "C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B" };

            return $"{names[noteInOctave]}{octave}";
        }

        private int[] GetSingleNote(Scale s, ScaleModifier sm, int o)
        {
            int[] values = null;
            // Step offsets within one octave from the root. The blues set has six steps, the other
            // two have seven.
            if (sm == ScaleModifier.Major)  values = new[] { 0, 2, 4, 5, 7, 9, 11 };
            if (sm == ScaleModifier.Minor)  values = new[] { 0, 2, 3, 5, 7, 8, 10 };
            if (sm == ScaleModifier.Blues)  values = new[] { 0, 3, 5, 6, 7, 10 };

            int firstNote = (o + 1) * 12 + (int)s;
            // One step is picked at random. For example, major step 4 with a root value of 0 in
            // octave 4 gives 64.
            int extra = values[randomizer.Next(values.Length)];
            int p = firstNote + extra;

            return new[] { p };
        }

        public string TestResult
        {
            get
            {
                // Formats as correct : incorrect / questions asked, for example "3 : 1 / 5".
                return $"{CorrectCount} : {IncorrectCount} / {Count}";
            }
        }

        public void PressKey(int note)
        {
            if (!Pressed.Contains(note))
            {
                Pressed.Add(note);
            }
        }
        public void ReleaseKey(int note, bool dontForget)
        {
            // In this mode releasing a key keeps it in Pressed, so notes can be entered one at a
            // time. The list is emptied only once it holds at least as many notes as the target,
            // so the next attempt starts fresh.
            if (dontForget)
            {
                if (TestChord != null && Pressed.Count >= TestChord.Length)
                {
                    Pressed.Clear();
                }
            }
            else
            {
                if (Pressed.Contains(note))
                {
                    Pressed.Remove(note);
                }
            }
        }
        public bool Check()
        {
            // Once the current target is answered correctly, further checks return false without
            // changing any counter until FindNewTestChord picks a new target.
            if (CorrectChordPressed) return false;
            if (TestChord == null) return false;
            // An incomplete chord is not counted as wrong, which lets Check be called after every
            // key press.
            if (Pressed.Count != TestChord.Length) return false; // Chord incomplete

            bool result = true;
            // Pressed has no duplicates and has the same length as the target, so if it contains
            // every target note the two sets are equal.
            foreach (int p in TestChord)
            {
                if (!Pressed.Contains(p)) result = false;
            }

            if (result){
                CorrectCount += 1;
                CorrectChordPressed = true;
                return true;
            }
            else
            {
                // Each complete but wrong set counts as one incorrect answer, so one target can
                // add several.
                IncorrectCount += 1;
                return false;
            }
            
        }
    }
}
