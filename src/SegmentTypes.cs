/*
 * Holds static tables for track segment kinds and the settings kept between sessions. SegmentTypes
 * maps each SegmentType to its SegmentTypeInfo by the enum's integer value. GameSettings wraps
 * PlayerPrefs keys in clamped properties whose setters save and raise Changed only when the stored
 * value differs.
 */
using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// <summary>
    /// What each track segment can be made into, and the range of each setting a segment of that kind has.
    /// </summary>
    public static class SegmentTypes
    {
        public const float ModelScale = 16f;

        /// <summary>The settings of the given segment type.</summary>
        public static SegmentTypeInfo Get(SegmentType type) => k_Info[(int)type];

        public static readonly SegmentType[] All =
        {
            SegmentType.Track,
            SegmentType.ChainLift,
            SegmentType.Brakes,
            SegmentType.FrictionWheels,
            SegmentType.Launch,
        };

        /// <summary>
        /// Get indexes this array by the enum's integer value, so the entries must stay in the same
        /// order as the SegmentType values. Track sets no ranges and keeps SegmentTypeInfo's
        /// default field values.
        /// </summary>
        static readonly SegmentTypeInfo[] k_Info =
        {
            new SegmentTypeInfo { name = "Track" },
            new SegmentTypeInfo { name = "Chain lift", speed = new SettingRange(1f, 10f, 4f),
                straight = true, maxPitch = 85f },
            new SegmentTypeInfo { name = "Brakes", speed = new SettingRange(0f, 30f, 3f),
                force = new SettingRange(1f, 20f, 6f), maxPitch = 45f, maxRoll = 45f, maxTurn = 45f },
            new SegmentTypeInfo { name = "Friction wheels", speed = new SettingRange(0f, 15f, 2f),
                force = new SettingRange(0.5f, 6f, 2f), maxPitch = 10f, maxRoll = 10f },
            new SegmentTypeInfo { name = "Launch", speed = new SettingRange(5f, 60f, 25f),
                force = new SettingRange(2f, 20f, 10f), straight = true },
        };
    }

    /// <summary>Settings that are remembered between sessions.</summary>
    public static class GameSettings
    {
        const string k_RideVignette = "Settings.RideVignette";
        const string k_MoveVignette = "Settings.MoveVignette";
        const string k_Turn = "Settings.Turn";
        const string k_Volume = "Settings.Volume";
        const string k_SfxVolume = "Settings.SfxVolume";
        const string k_MusicVolume = "Settings.MusicVolume";
        const string k_TrackLimits = "Settings.TrackLimits";

        /// <summary>
        /// The length of this list bounds the RideVignette level, so levels run from 0 (Off) to 3
        /// (High).
        /// </summary>
        public static readonly string[] RideVignetteLevels = { "Off", "Low", "Medium", "High" };

        public const int MaxVolume = 10;

        const int k_DefaultMusicVolume = 7;

        /// <summary>Fires when any setting changes.</summary>
        public static event System.Action Changed;

        public static int RideVignette
        {
            // Stored values outside the list are clamped on read, so a stored 7 reads as 3.
            get => Mathf.Clamp(PlayerPrefs.GetInt(k_RideVignette, 0), 0, RideVignetteLevels.Length - 1);
            set => SetInt(k_RideVignette, Mathf.Clamp(value, 0, RideVignetteLevels.Length - 1));
        }

        public static bool MoveVignette
        {
            get => PlayerPrefs.GetInt(k_MoveVignette, 0) != 0;
            set => SetInt(k_MoveVignette, value ? 1 : 0);
        }

        public static TurnStyle Turn
        {
            // Defaults to Snap45, and any stored number is clamped into the range from 0 to
            // Smooth's value.
            get => (TurnStyle)Mathf.Clamp(PlayerPrefs.GetInt(k_Turn, (int)TurnStyle.Snap45),
                0, (int)TurnStyle.Smooth);
            set => SetInt(k_Turn, (int)value);
        }

        public static int SfxVolume
        {
            // With no SfxVolume key, this falls back to the value under the Volume key and then to
            // MaxVolume. For example, a stored Volume of 6 with no SfxVolume reads as 6.
            get => Mathf.Clamp(PlayerPrefs.GetInt(k_SfxVolume, PlayerPrefs.GetInt(k_Volume, MaxVolume)),
                0, MaxVolume);
            set => SetInt(k_SfxVolume, Mathf.Clamp(value, 0, MaxVolume));
        }

        public static int MusicVolume
        {
            get => Mathf.Clamp(PlayerPrefs.GetInt(k_MusicVolume, k_DefaultMusicVolume), 0, MaxVolume);
            set => SetInt(k_MusicVolume, Mathf.Clamp(value, 0, MaxVolume));
        }

        public static bool TrackLimits
        {
            get => PlayerPrefs.GetInt(k_TrackLimits, 1) != 0;
            set => SetInt(k_TrackLimits, value ? 1 : 0);
        }

        public static void ResetAll()
        {
            // The Volume key is cleared too, so SfxVolume reads as MaxVolume afterwards. Changed
            // fires once for the whole reset.
            foreach (var key in new[]
            {
                k_RideVignette, k_MoveVignette, k_Turn, k_Volume, k_SfxVolume, k_MusicVolume, k_TrackLimits,
            })
                PlayerPrefs.DeleteKey(key);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }

        static void SetInt(string key, int value)
        {
            // The HasKey check is needed because GetInt returns 0 for a missing key. Without it,
            // turning TrackLimits off while it still reads its default of on would match that 0
            // and skip storing the value.
            if (PlayerPrefs.HasKey(key) && PlayerPrefs.GetInt(key) == value)
                return;
            PlayerPrefs.SetInt(key, value);
            PlayerPrefs.Save();
            Changed?.Invoke();
        }
    }
}
