using System;

namespace BrameNix.CoasterCreator {
    /// <summary>
    /// What each coaster type changes about the rules.
    /// </summary>
    public class CoasterTypeInfo {
        public string       name;

        /// <summary>False for types not built yet; the picker dims them.</summary>
        public bool           available;
        /// <summary>
        /// Track look used when this coaster is built.
        /// </summary>
        public TrackStyle     style = TrackStyle.BM;
        /// <summary>
        /// Segments this coaster cannot use; empty means all are allowed.
        /// </summary>
        public SegmentType[]  missingSegments = new SegmentType[0];

        /// <summary>Steepest pitch the track may reach, in degrees.</summary>
        public float          maxPitch = 90;

        /// <summary>Furthest the track may roll, in degrees.</summary>
        public float          maxRoll  = 180;

        /// <summary>
        /// How far the track hangs below its support line, in meters.
        /// </summary>
        public float          hangDepth;

        public bool Allows(SegmentType segment) {
            // IndexOf returns -1 when the segment is not listed, so anything unlisted is allowed.
            return Array.IndexOf(missingSegments, segment) < 0;
        }
    }

    /// <summary>
    /// The coaster types and the rules each one changes.
    ///
    /// Kept out of the UI and the track code on purpose, so new coaster types can be added here
    /// without rewriting the panel a player sees.
    /// </summary>
    public static class CoasterTypes {
        /// <summary>
        /// The order here sets the button order on the picker and must match the icon materials in
        /// it.
        /// </summary>
        public static readonly CoasterType[] All = {
            CoasterType.Steel,
            CoasterType.Wooden,
            CoasterType.Hanging,
            CoasterType.Flying,
            CoasterType.Hybrid,
            CoasterType.Water,
        };

        /// <summary>
        /// Indexed by the CoasterType value, so entries must stay in the same order as the enum.
        /// </summary>
        private static readonly CoasterTypeInfo[] k_Info = {
            new CoasterTypeInfo { name = "Steel",   available = true, style = TrackStyle.BM },
            new CoasterTypeInfo { name = "Wooden",  available = true, style = TrackStyle.Wooden,
                                  missingSegments = new[] { SegmentType.Launch }, maxPitch = 85, maxRoll = 85 },
            new CoasterTypeInfo { name = "Hanging", available = true, style = TrackStyle.InvertedBM,
                                  hangDepth = 0.17f },
            new CoasterTypeInfo { name = "Flying" },
            new CoasterTypeInfo { name = "Hybrid" },
            new CoasterTypeInfo { name = "Water" },
        };

        // Built on first use: one table per coaster type with its limits, and one without limits.
        private static SegmentTypeInfo[,]   s_Rules;
        /// <summary>
        /// Both tables are built once and cached; later changes to the segment assets or coaster
        /// limits are not picked up.
        /// </summary>
        private static SegmentTypeInfo[]    s_Unlimited;

        /// <summary>
        /// Casts the enum straight to an index; a value outside the table throws.
        /// </summary>
        public static CoasterTypeInfo Get(CoasterType type) => k_Info[(int)type];

        /// <summary>
        /// The rules for a segment on a coaster type: the segment's own table, with the pitch
        /// and roll held under the coaster's limits.
        /// </summary>
        public static SegmentTypeInfo Rule(CoasterType coaster, SegmentType segment) {
            // The setting is read on every call, so switching limits on or off takes effect at
            // once without rebuilding either table.
            if (!GameSettings.TrackLimits) {
                // With limits off, only the name, speed and force carry over.
                if (s_Unlimited == null) {
                    s_Unlimited = new SegmentTypeInfo[SegmentTypes.All.Length];
                    for (int i = 0; i < SegmentTypes.All.Length; i++) {
                        var asset = SegmentTypes.Get((SegmentType) i);
                        s_Unlimited[i] = new SegmentTypeInfo {
                            name = asset.name, speed = asset.speed, force = asset.force
                        };
                    }
                }
                // Pitch, roll, turn and straight keep their default values in this table.
                return s_Unlimited[(int) segment];
            }

            if (s_Rules == null) {
                s_Rules = new SegmentTypeInfo[k_Info.Length, SegmentTypes.All.Length];

                for (int c = 0; c < k_Info.Length; c++) {
                    for (int s = 0; s < SegmentTypes.All.Length; s++) {
                        var asset = SegmentTypes.Get((SegmentType) s);

                        s_Rules[c, s] = new SegmentTypeInfo {
                            name      = asset.name,
                            speed     = asset.speed,
                            force     = asset.force,
                            straight  = asset.straight,
                            maxPitch  = Math.Min(asset.maxPitch, k_Info[c].maxPitch),
                            maxRoll   = Math.Min(asset.maxRoll,  k_Info[c].maxRoll),
                            maxTurn   = asset.maxTurn,
                        };
                    }
                }
            }

            // Callers share the cached entries, so changing a returned object changes the rule for
            // everyone.
            return s_Rules[(int) coaster, (int) segment];
        }
    }
}
