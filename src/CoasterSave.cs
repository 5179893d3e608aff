using System;
using UnityEngine;
namespace BrameNix.CoasterCreator
{
	/// <summary>Limits on how a set of anchors may be put together, for each segment type.</summary>
	public static class SegmentConstraints
	{
		// The shortest a straight run may be.
		const float k_MinStraightRun = 0.02f;

		/// <summary>Keeps a pose's pitch and roll within what its segment type allows.</summary>
		public static Quaternion ClampAngles(Quaternion rotation, SegmentTypeInfo rule)
		{
			Decompose(rotation, out var pitch, out var yaw, out var roll);
			// Straight types never bank, whatever maxRoll says.
			var maxRoll = rule.straight ? 0f : rule.maxRoll;
			var p = Mathf.Clamp(pitch, -rule.maxPitch, rule.maxPitch);
			var r = Mathf.Clamp(roll, -maxRoll, maxRoll);
			// The original quaternion is returned when nothing was clamped, so Euler round-trip
			// drift doesn't creep into an unchanged pose.
			return Mathf.Approximately(p, pitch) && Mathf.Approximately(r, roll) ? rotation : Quaternion.Euler(p, yaw, r);
		}

		/// <summary>Moves a pose so it obeys the segment type's rules against one neighbor.</summary>
		/// <param name="poseIsEnd">True when the pose is the end of its segment, which faces the other anchor.</param>
		/// <param name="tangentScale">How far the segment's ends stand off from their anchors, as a fraction of the distance between them.</param>
		public static Pose ConstrainTo(Pose pose, Pose other, SegmentTypeInfo rule, bool poseIsEnd, float tangentScale)
		{
			if (!rule.Constrained) return pose;
			pose.rotation = ClampAngles(pose.rotation, rule);
			Decompose(pose.rotation, out var pitch, out var yaw, out var roll);
			var otherYaw = Heading(other.rotation);
			if (rule.straight)
			{
				// Straight segments have no curvature in either direction: the pose has to lie in the same vertical plane as the other anchor.
				pose.rotation = Quaternion.Euler(pitch, otherYaw, 0f);
				var sideways = Quaternion.Euler(0, otherYaw, 0) * Vector3.right;
				// The sideways offset from the other anchor is removed, which puts the pose in
				// that anchor's vertical plane.
				pose.position -= sideways * Vector3.Dot(pose.position - other.position, sideways);
				var ahead = Quaternion.Euler(0, otherYaw, 0) * Vector3.forward;
				var run = Vector3.Dot(pose.position - other.position, ahead) * (poseIsEnd ? 1 : -1);
				// Keeps the straight run at least k_MinStraightRun long and on the correct side:
				// ahead of the other anchor for an end, behind it for a start.
				if (run < k_MinStraightRun) pose.position += ahead * ((k_MinStraightRun - run) * (poseIsEnd ? 1 : -1));
			}
			else if (rule.maxTurn < 180)
			{
				// Curved segments may turn only so far away from the other anchor's heading.
				var turn = Mathf.DeltaAngle(otherYaw, yaw);
				var clamped = Mathf.Clamp(turn, -rule.maxTurn, rule.maxTurn);
				if (!Mathf.Approximately(turn, clamped)) pose.rotation = Quaternion.Euler(pitch, otherYaw + clamped, roll);
			}
			if (rule.maxPitch < 90) pose = LimitSlope(pose, other, rule.maxPitch, poseIsEnd, tangentScale);
			return pose;
		}

		// A track section is a Bezier curve with its control points along its ends' facing, so its slope can be sampled along it.
		/// <summary>Turns an anchor's elevation down (or up) until the segment it faces has no more slope than its type allows.</summary>
		static Pose LimitSlope(Pose pose, Pose other, float maxPitch, bool poseIsEnd, float tangentScale)
		{
			// 0.1° of slack keeps sampling error from making a compliant pose move.
			if (SteepestSlope(pose, other, poseIsEnd, tangentScale) <= maxPitch + 0.1f) return pose;
			var facing = other.rotation * Vector3.forward;
			var flat = new Vector2(facing.x, facing.z).magnitude;
			var rise = flat > 0.0001f ? facing.y / flat : 0f;
			var reach = pose.position - other.position;
			var groundReach = new Vector2(reach.x, reach.z).magnitude;   // how far apart the two anchors lie along the ground
			Decompose(other.rotation, out var pitchOfOther, out _, out _);
			Decompose(pose.rotation, out _, out var yawOfPose, out var rollOfPose);
			var candidate = pose;
			// The candidate sits on the line running out from the other anchor's facing. For
			// example, a rise of 0.5 over 4 m of ground puts it 2 m higher when it is an end.
			candidate.position.y = other.position.y + (poseIsEnd ? 1 : -1) * groundReach * rise;
			candidate.rotation = Quaternion.Euler(pitchOfOther, yawOfPose, rollOfPose);
			// The curve reaches its steepest part near, not at, an end, so bisect down to where the whole curve is within the limit.
			var lo = 0f; var hi = 1f; // how close the result is to `pose` as is, as a fraction of the way from `candidate`
			// Twelve halvings place the blend to within 1/4096. lo always stays at a blend that
			// passes, so the fallback is the candidate itself.
			for (int i = 0; i < 12; i++)
			{
				var mid = (lo + hi) * 0.5f;
				if (SteepestSlope(Blend(candidate, pose, mid), other, poseIsEnd, tangentScale) <= maxPitch + 0.1f) lo = mid; else hi = mid;
			}
			return Blend(candidate, pose, lo);
		}

		static Pose Blend(Pose a, Pose b, float t) => new Pose(Vector3.Lerp(a.position, b.position, t), Quaternion.Slerp(a.rotation, b.rotation, t));

		/// <summary>The steepest a track section between two anchors gets, in degrees. Up or down.</summary>
		public static float SteepestSlope(Pose pose, Pose other, bool poseIsEnd, float tangentScale)
		{
			var a = poseIsEnd ? other : pose;
			var b = poseIsEnd ? pose : other;
			var reach = tangentScale * Vector3.Distance(a.position, b.position);
			var p0 = a.position;
			var p1 = p0 + a.rotation * Vector3.forward * reach;
			var p3 = b.position;
			var p2 = p3 - b.rotation * Vector3.forward * reach;
			var worst = 0f;
			const int steps = 16;
			for (int i = 0; i <= steps; i++)
			{
				float t = i / (float)steps, it = 1f - t;
				// The derivative of the cubic Bezier, so its direction is the direction of the
				// track at t.
				var d = 3f * it * it * (p1 - p0) + 6f * it * t * (p2 - p1) + 3f * t * t * (p3 - p2);
				// The slope is how steeply the track climbs or falls ahead, not how it is banked to either side.
				var flat = new Vector2(d.x, d.z).magnitude;
				worst = Mathf.Max(worst, Mathf.Atan2(Mathf.Abs(d.y), flat) * Mathf.Rad2Deg);
			}
			return worst;
		}

		/// <summary>Fixes both ends of a new segment against the anchors it joins, each by its own type.</summary>
		public static Pose Constrain(Pose pose, SegmentTypeInfo incoming, Pose previous, SegmentTypeInfo outgoing, Pose next, float tangentScale)
		{
			// Curved limits are applied first. The straight ones run last so they are not undone,
			// and the pose finishes in the straight neighbor's plane.
			if (incoming != null && !incoming.straight) pose = ConstrainTo(pose, previous, incoming, true, tangentScale);
			if (outgoing != null && !outgoing.straight) pose = ConstrainTo(pose, next, outgoing, false, tangentScale);
			// A straight segment has to lie in its neighbor's plane, so that is fixed last.
			if (incoming != null && incoming.straight) pose = ConstrainTo(pose, previous, incoming, true, tangentScale);
			if (outgoing != null && outgoing.straight) pose = ConstrainTo(pose, next, outgoing, false, tangentScale);
			return pose;
		}

		public static float Heading(Quaternion rotation) { Decompose(rotation, out _, out var yaw, out _); return yaw; }

		public static void Decompose(Quaternion rotation, out float pitch, out float yaw, out float roll)
		{
			var a = rotation.eulerAngles;
			// DeltaAngle maps Unity's 0–360 Euler angles into -180 to 180, so 350° of pitch reads
			// as -10°. Yaw keeps 0–360.
			pitch = Mathf.DeltaAngle(0f, a.x); yaw = a.y; roll = Mathf.DeltaAngle(0f, a.z);
		}
	}

	[Serializable]
	public struct SegmentSettings
	{
		public SegmentType type;
		[Tooltip("Target speed in full-size meters per second.")]
		public float speed;
		[Tooltip("Acceleration or deceleration in full-size m/s².")]
		public float force;

		public static SegmentSettings Default(SegmentType type)
		{
			var info = SegmentTypes.Get(type);
			return new SegmentSettings { type = type, speed = info.speed.defaultValue, force = info.force.defaultValue };
		}
	}

	public struct SettingRange
	{
		public float min, max, defaultValue, step;
		/// <summary>
		/// A range with max equal to min is treated as having no setting.
		/// </summary>
		public bool Exists => max > min;
		public SettingRange(float min, float max, float defaultValue, float step = 0f) { this.min = min; this.max = max; this.defaultValue = defaultValue; this.step = step; }
	}

	public class SegmentTypeInfo
	{
		public string name;
		public SettingRange speed, force;
		[Tooltip("Straight up and down only: no banking, no turning, both ends in one vertical plane.")]
		public bool straight;
		public bool HasSettings => speed.Exists || force.Exists;
		/// <summary>True when the type limits a pose in any way.</summary>
		public bool Constrained => straight || maxPitch < 90 || maxRoll < 180 || maxTurn < 180;

		// How steeply the track may climb or fall, how far it may lean over, and how far it may turn, in degrees.
		public float maxPitch = 90;
		public float maxRoll = 180;
		public float maxTurn = 180;
	}
}
