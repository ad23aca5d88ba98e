/*
 * Keeps user-scoped values through ApplicationSettingsBase. Each property reads and writes the
 * base indexer under its own name, and its first value comes from the string in
 * DefaultSettingValue. Every caller shares one synchronized instance, reached through Default.
 * Besides three device indexes and two other flags, it holds one flag per Scale, ScaleModifier and
 * Chord member and two octave bounds. A member added to one of those enums therefore has no flag
 * until one is added here.
 */
using System.Configuration;

namespace Glissando.Properties
{
    /// <summary>
    /// The user's choices, kept between sessions. The defaults are what PitchTest starts with.
    /// </summary>
    public sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// Synchronized marks this same instance as synchronized and returns it, which is why the
        /// cast back to Settings holds. From then on its indexer locks on each read and write.
        /// </summary>
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        /// <summary>
        /// Every caller gets the one instance, so a value set through Default is read back
        /// everywhere. Changes stay in memory until Save is called on it.
        /// </summary>
        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// The key passed to the indexer must match the property name exactly; a misspelling
        /// compiles but throws SettingsPropertyNotFoundException at first use. With no stored
        /// value, the string "5" is converted to the int 5.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("5")]
        public int PitchTestTime
        {
            get { return (int)this["PitchTestTime"]; }
            // Assigning through the indexer raises SettingChanging, whose handler may cancel and
            // keep the old value, and then PropertyChanged with this name.
            set { this["PitchTestTime"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool ColoredKeys
        {
            get { return (bool)this["ColoredKeys"]; }
            set { this["ColoredKeys"] = value; }
        }

        /// <summary>
        /// This index and the two output indexes below are device numbers of the kind InputDevice
        /// and OutputDevice take, counted from 0 up to DeviceCount minus one. The default 0 is the
        /// first device, and with no device present no index is valid.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int InputDeviceID
        {
            get { return (int)this["InputDeviceID"]; }
            set { this["InputDeviceID"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int OutputDeviceID
        {
            get { return (int)this["OutputDeviceID"]; }
            set { this["OutputDeviceID"] = value; }
        }

        /// <summary>
        /// This is a second output index, separate from OutputDeviceID; both default to 0, so for a
        /// new user they name the same device.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("0")]
        public int PianoOutputDeviceID
        {
            get { return (int)this["PianoOutputDeviceID"]; }
            set { this["PianoOutputDeviceID"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool PlayPianoOnly
        {
            get { return (bool)this["PlayPianoOnly"]; }
            set { this["PlayPianoOnly"] = value; }
        }

        /// <summary>
        /// Twelve key flags follow, one per Scale member, each named Test plus that member's name,
        /// from C to B. Only TestC defaults to true, so together with TestMajorScales a new user
        /// starts with C and major scales alone.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool TestC
        {
            get { return (bool)this["TestC"]; }
            set { this["TestC"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestCsharp
        {
            get { return (bool)this["TestCsharp"]; }
            set { this["TestCsharp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestD
        {
            get { return (bool)this["TestD"]; }
            set { this["TestD"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestDsharp
        {
            get { return (bool)this["TestDsharp"]; }
            set { this["TestDsharp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestE
        {
            get { return (bool)this["TestE"]; }
            set { this["TestE"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestF
        {
            get { return (bool)this["TestF"]; }
            set { this["TestF"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestFsharp
        {
            get { return (bool)this["TestFsharp"]; }
            set { this["TestFsharp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestG
        {
            get { return (bool)this["TestG"]; }
            set { this["TestG"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestGsharp
        {
            get { return (bool)this["TestGsharp"]; }
            set { this["TestGsharp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestA
        {
            get { return (bool)this["TestA"]; }
            set { this["TestA"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestAsharp
        {
            get { return (bool)this["TestAsharp"]; }
            set { this["TestAsharp"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestB
        {
            get { return (bool)this["TestB"]; }
            set { this["TestB"] = value; }
        }

        /// <summary>
        /// There is one flag per ScaleModifier member, named Test, the member's name and Scales;
        /// only the major one starts on.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool TestMajorScales
        {
            get { return (bool)this["TestMajorScales"]; }
            set { this["TestMajorScales"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMinorScales
        {
            get { return (bool)this["TestMinorScales"]; }
            set { this["TestMinorScales"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestBluesScales
        {
            get { return (bool)this["TestBluesScales"]; }
            set { this["TestBluesScales"] = value; }
        }

        /// <summary>
        /// Nineteen flags start here, one per Chord member: TestSingleNotes for SingleNote, and
        /// Test plus the exact member name for the rest. Single notes and the major and minor
        /// triads default to true, and every interval defaults to false.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool TestSingleNotes
        {
            get { return (bool)this["TestSingleNotes"]; }
            set { this["TestSingleNotes"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMinorSecond
        {
            get { return (bool)this["TestMinorSecond"]; }
            set { this["TestMinorSecond"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMajorSecond
        {
            get { return (bool)this["TestMajorSecond"]; }
            set { this["TestMajorSecond"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMinorThird
        {
            get { return (bool)this["TestMinorThird"]; }
            set { this["TestMinorThird"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMajorThird
        {
            get { return (bool)this["TestMajorThird"]; }
            set { this["TestMajorThird"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestPerfectFourth
        {
            get { return (bool)this["TestPerfectFourth"]; }
            set { this["TestPerfectFourth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestDiminishedFifth
        {
            get { return (bool)this["TestDiminishedFifth"]; }
            set { this["TestDiminishedFifth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestPerfectFifth
        {
            get { return (bool)this["TestPerfectFifth"]; }
            set { this["TestPerfectFifth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMinorSixth
        {
            get { return (bool)this["TestMinorSixth"]; }
            set { this["TestMinorSixth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMajorSixth
        {
            get { return (bool)this["TestMajorSixth"]; }
            set { this["TestMajorSixth"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMinorSeventh
        {
            get { return (bool)this["TestMinorSeventh"]; }
            set { this["TestMinorSeventh"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMajorSeventh
        {
            get { return (bool)this["TestMajorSeventh"]; }
            set { this["TestMajorSeventh"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestPerfectOctave
        {
            get { return (bool)this["TestPerfectOctave"]; }
            set { this["TestPerfectOctave"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool TestMinorTriad
        {
            get { return (bool)this["TestMinorTriad"]; }
            set { this["TestMinorTriad"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("True")]
        public bool TestMajorTriad
        {
            get { return (bool)this["TestMajorTriad"]; }
            set { this["TestMajorTriad"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestAugmentedTriad
        {
            get { return (bool)this["TestAugmentedTriad"]; }
            set { this["TestAugmentedTriad"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestDiminishedTriad
        {
            get { return (bool)this["TestDiminishedTriad"]; }
            set { this["TestDiminishedTriad"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestDiminishedSeventh
        {
            get { return (bool)this["TestDiminishedSeventh"]; }
            set { this["TestDiminishedSeventh"] = value; }
        }

        /// <summary>
        /// This is the four-note chord, not TestMinorSeventh, which is the ten-semitone interval.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("False")]
        public bool TestMinorSeventhChord
        {
            get { return (bool)this["TestMinorSeventhChord"]; }
            set { this["TestMinorSeventhChord"] = value; }
        }

        /// <summary>
        /// These are the lowest and highest octave to test; both default to 4, a range of one
        /// octave. Neither setter checks its value against the other bound.
        /// </summary>
        [UserScopedSetting]
        [DefaultSettingValue("4")]
        public int TestMinOctave
        {
            get { return (int)this["TestMinOctave"]; }
            set { this["TestMinOctave"] = value; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("4")]
        public int TestMaxOctave
        {
            get { return (int)this["TestMaxOctave"]; }
            set { this["TestMaxOctave"] = value; }
        }
    }
}
