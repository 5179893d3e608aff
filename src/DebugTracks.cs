using UnityEngine;

namespace BrameNix.CoasterCreator
{
    /// Test tracks for the debug panel's buttons: replaces the current track with a fixed layout of pieces
    /// for a steel or a wooden coaster, placed relative to the station exit, and closes the loop.
    /// The braking spot is shifted by how much the station differs from
    /// <see cref="k_ReferenceStationLength"/>.
    public static class DebugTracks
    {
        // The station length the braking spot below was placed against.
        const float k_ReferenceStationLength = 0.748f;
        // Force given to the brake piece.
        const float k_BrakeForce = 18f;

        struct Piece
        {
            public Pose pose;
            public SegmentType type;
        }

        public static void Load(TrackBuilder builder, CoasterType type)
        {
            // Same teardown as the panel's Clear: open the loop first, then remove every piece.
            if (builder.closed)
                builder.ToggleLink();
            while (builder.anchors.Count > 0)
                builder.RemoveSegment();

            builder.SetCoasterType(type, out var message, out var piece);
            builder.SetNextSegmentType(SegmentType.Track);

            // A station of a different length moves the braking spot by the difference.
            float extra = builder.station.TryGetComponent(out CoasterStation station)
                ? station.Length - k_ReferenceStationLength : 0f;

            var pieces = Layout(type == CoasterType.Wooden, extra);
            // The layout is rotated about the station exit: each piece keeps its height, its horizontal
            // offset from the reference exit is turned to the exit's facing.
            foreach (var unused in pieces)
                builder.AddSegment();
            var exit = builder.stationExit;
            // The layout was written for an exit facing yaw 90, so an exit at yaw 90 gives no
            // rotation.
            var rotation = Quaternion.Euler(0f, exit.eulerAngles.y - 90f, 0f);
            for (int i = 0; i < pieces.Count; i++)
            {
                var offset = pieces[i].pose.position - k_ReferenceExit;
                var rotated = rotation * new Vector3(offset.x, 0f, offset.z);
                // Height stays as written; only the horizontal offset is turned and moved onto the
                // real exit.
                var position = new Vector3(exit.position.x + rotated.x, pieces[i].pose.position.y,
                    exit.position.z + rotated.z);
                builder.anchors[i].SetPositionAndRotation(position, rotation * pieces[i].pose.rotation);
            }
            // Cleared so no piece keeps a start pose from before the move.
            foreach (var anchor in builder.anchors)
                anchor.GetComponent<TrackPiece>().hasSavedStart = false;
            // Types and settings are applied after syncing, so they act on the placed track.
            builder.SyncConnector();
            for (int i = 0; i < pieces.Count; i++)
            {
                if (pieces[i].type != SegmentType.Track)
                {
                    var script = builder.anchors[i].GetComponent<TrackPiece>();
                    builder.SetSegmentType(script, pieces[i].type);
                    if (pieces[i].type == SegmentType.Brakes)
                    {
                        var settings = script.segment;
                        settings.force = k_BrakeForce;
                        builder.SetSegmentSettings(script, settings);
                    }
                }
            }

            // The closing piece made by linking becomes friction wheels; the next type then goes
            // back to plain track.
            builder.SetNextSegmentType(SegmentType.FrictionWheels);
            builder.ToggleLink();
            builder.SetNextSegmentType(SegmentType.Track);
        }

        // The station exit the layout positions are relative to.
        static readonly Vector3 k_ReferenceExit = new Vector3(-0.45f, 0f, 0.9f);
        /// <summary>
        /// Forward and up feed LookRotation, so up needs only to be non-parallel to forward.
        /// </summary>
        static void Add(System.Collections.Generic.List<Piece> pieces, float x, float y, float z,
            Vector3 forward, Vector3 up, SegmentType type = SegmentType.Track)
        {
            pieces.Add(new Piece { pose = new Pose(new Vector3(x, y, z), Quaternion.LookRotation(forward, up)),
                type = type });
        }

        static Vector3 Direction(float yaw, float pitch)
        {
            // Pitch is negated because a positive X euler angle tilts forward downward; positive
            // pitch means climbing.
            return Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
        }

        static Vector3 Up(float yaw, float pitch, float bank)
        {
            // Bank is negated the same way, so a negative bank rolls toward the other side.
            return Quaternion.Euler(-pitch, yaw, -bank) * Vector3.up;
        }

        static System.Collections.Generic.List<Piece> Layout(bool wooden, float extra)
        {
            var pieces = new System.Collections.Generic.List<Piece>();
            Add(pieces, 0.7f, 0.95f, 0.9f, Direction(90f, 35f), Up(90f, 35f, 0f),
                SegmentType.ChainLift);
            Add(pieces, 1.15f, 1.15f, 0.9f, Direction(90f, 0f), Vector3.up, SegmentType.ChainLift);
            Add(pieces, 1.6f, 1.12f, 0.9f, Direction(90f, -15f), Up(90f, -15f, 0f));
            Add(pieces, 2.2f, 0.45f, 0.9f, Direction(90f, -40f), Up(90f, -40f, 0f));
            Add(pieces, 2.8f, 0.25f, 0.9f, Direction(90f, 0f), Vector3.up);

            if (wooden)
            {
                // Wood: a hill.
                Add(pieces, 3.30f, 0.75f, 0.95f, Direction(90f, 0f), Vector3.up);
                Add(pieces, 3.75f, 0.35f, 1.05f, Direction(90f, -35f), Up(90f, -35f, 0f));
            }
            else
            {
                // Steel: a vertical loop of four pieces, drifting sideways as it goes round.
                var loopCenter = new Vector3(3.30f, 0.62f, 0.9f);
                // i runs 1 to 4, so pieces sit at 90, 180, 270 and 360 degrees round the loop,
                // each 0.04 m further sideways to clear its own track.
                for (int i = 1; i <= 4; i++)
                {
                    float a = i * 90f * Mathf.Deg2Rad;
                    var position = loopCenter + new Vector3(Mathf.Sin(a) * 0.36f, -Mathf.Cos(a) * 0.36f,
                        0.04f * i);
                    var forward = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    // Up points to the loop's center, so riders face inward all the way round.
                    var inward = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0f);
                    pieces.Add(new Piece { pose = new Pose(position, Quaternion.LookRotation(forward, inward)),
                        type = SegmentType.Track });
                }
            }
            Add(pieces, 4.0f, 0.30f, 1.15f, Direction(90f, 0f), Vector3.up);
            Add(pieces, 4.4f, 0.40f, 1.6f, Direction(0f, 0f), Up(0f, 0f, -50f));
            Add(pieces, 4.0f, 0.45f, 2.1f, Direction(270f, 0f), Up(270f, 0f, -50f));
            Add(pieces, 2.8f, 0.35f, 2.1f, Direction(270f, 0f), Vector3.up);
            Add(pieces, 1.9f, 0.22f, 1.6f, Direction(180f, 0f), Up(180f, 0f, -30f));
            Add(pieces, 1.9f, 0.20f, 0.30f, Direction(180f, 0f), Vector3.up);
            Add(pieces, 1.4f, 0.30f, 0.30f - 0.60f, Direction(270f, 0f), Up(270f, 0f, -40f));
            Add(pieces, 0.8f, 0.25f, 0.30f - 0.60f, Direction(270f, 0f), Vector3.up);
            if (wooden)
            {
                Add(pieces, 0.2f, 0.25f, 0.30f - 0.60f, Direction(270f, 0f), Vector3.up);
                Add(pieces, 0.2f - 0.7f, 0.33f, 0.30f - 0.60f, Direction(270f, 0f), Vector3.up);
            }
            else
            {
                // Steel has a launch on the return run.
                Add(pieces, 0.2f, 0.25f, 0.30f - 0.60f,
                    Direction(270f, 0f), Vector3.up, SegmentType.Launch);
                Add(pieces, 0.2f - 0.7f, 0.55f, 0.30f - 0.60f, Direction(270f, 0f), Vector3.up);
            }
            Add(pieces, -1.2f, 0.25f, 0.30f - 0.60f, Direction(270f, 0f), Vector3.up);
            // Only the brake and the two pieces after it move with the station length; earlier
            // pieces stay fixed.
            Add(pieces, -(1.2f + 0.6f) - extra, 0.25f, 0.30f - 0.60f,
                Direction(270f, 0f), Vector3.up, SegmentType.Brakes);
            Add(pieces, -(1.2f + 0.6f + 0.6f) - extra, 0.18f, 0.3f - 0.1f,
                Direction(0f, 0f), Up(0f, 0f, -20f));
            Add(pieces, -1.7f - extra, 0.10f, 0.9f, Direction(90f, 0f), Vector3.up);
            return pieces;
        }
    }
}
