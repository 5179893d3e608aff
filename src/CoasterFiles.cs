using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using UnityEngine;
namespace BrameNix.CoasterCreator
{
	/// <summary>Saved creations: files in the Coasters folder, plus terrains that come with the game.</summary>
	public static class CoasterFiles
	{
		// A coaster (.ccc) holds only the track. A terrain (.ccs) holds only the land. A world (.cca) is both, in one file, inside a ZIP it can be opened with.
		public const string CoasterExtension = ".ccc";
		public const string SceneryExtension = ".ccs";
		public const string AllExtension = ".cca";
		const string k_OldExtension = ".coaster"; // saves from before coasters and terrains had their own ones
		public const int MaxNameLength = 24;
		const string k_LastNameKey = "LastCoasterName";
		// Terrains that come with the game look and behave exactly like ones the player saves: they are in the list and can be loaded. They just cannot be saved over, and nothing can be saved over them.
		const string k_BundledPrefix = "bundled:";
		static Dictionary<string, ScenerySave> s_Bundled;
		// Whether this run has already removed the copies of the bundled terrains that an earlier build put into the player's Coasters folder.
		static bool s_OldCopiesRemoved;

		public struct Entry // A card can hold either; `save` is null for a terrain of its own.
		{
			public string path;
			public CoasterSave save;
			public ScenerySave scenery;
			public bool bundled;
			public bool IsTerrain => save == null;
			public string Name => save == null ? scenery.name : save.name;
			public DateTime SavedTime => save == null ? scenery.SavedTime : save.SavedTime;
		}

		public static string Folder => Path.Combine(Application.persistentDataPath, "Coasters");

		// The creation the save dialog last opened, so it reopens pointing at it.
		public static string LastName { get => PlayerPrefs.GetString(k_LastNameKey, ""); set { PlayerPrefs.SetString(k_LastNameKey, value ?? ""); PlayerPrefs.Save(); } }

		public static List<Entry> List()
		{
			var entries = new List<Entry>();
			// Bundled terrains go in first, so a player's terrain under the same name comes after
			// them in TryFind's search until the sort reorders them.
			foreach (var kv in Bundled()) entries.Add(new Entry { path = k_BundledPrefix + kv.Key, scenery = kv.Value, bundled = true });
			// This runs before the folder check, but it does nothing when the folder is missing,
			// since no copy can exist there.
			RemoveOldBundledCopies();
			if (!Directory.Exists(Folder))
			{
				return entries;
			}
			// Old-extension files are renamed before the listing, so they show up in the same pass
			// as coasters.
			RenameOldSaves();
			foreach (var path in Directory.GetFiles(Folder))
			{
				if (HasExtension(path, SceneryExtension))
				{
					if (TryReadScenery(path, out var scenery, out var _) && scenery != null)
					{
						if (string.IsNullOrWhiteSpace(scenery.name)) scenery.name = Path.GetFileNameWithoutExtension(path);
						entries.Add(new Entry { path = path, scenery = scenery });
					}
				}
				else if (HasExtension(path, CoasterExtension) || HasExtension(path, AllExtension))
				{
					var save = Read(path, out var _);
					if (save != null) entries.Add(new Entry { path = path, save = save });
				}
			}
			// Newest first. A save whose time can't be parsed counts as DateTime.MinValue and
			// sorts last, along with the bundled terrains that have no time.
			entries.Sort((a, b) => b.SavedTime.CompareTo(a.SavedTime));
			return entries;
		}

		/// <summary>
		/// The match ignores case, and coasters and terrains are separate name spaces. Every call
		/// rebuilds the full list and reads every file.
		/// </summary>
		public static bool TryFind(string name, out Entry entry, bool terrain = false)
		{
			foreach (var e in List())
			{
				if (e.IsTerrain != terrain) continue;
				if (string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase)) { entry = e; return true; }
			}
			entry = default;
			return false;
		}

		/// <summary>True when the file is a world (.cca) rather than a coaster or a terrain on its own.</summary>
		public static bool HasScenery(string path) => HasExtension(path, AllExtension);
		static bool HasExtension(string path, string extension) => string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase);

		/// <summary>Writes a coaster to its own file, or to a world if a terrain comes with it. It keeps the file name it already had.</summary>
		public static string Write(CoasterSave save, ScenerySave scenery = null)
		{
			Directory.CreateDirectory(Folder);
			var extension = scenery != null ? AllExtension : CoasterExtension;
			string old = null;
			if (TryFind(save.name, out var existing)) old = existing.path;
			// An existing creation keeps its file stem even when it changes between coaster and
			// world, so only the extension moves; a new one takes a stem free under both
			// extensions, so the two never share a stem.
			var stem = old != null ? Path.Combine(Folder, Path.GetFileNameWithoutExtension(old)) : FreeStem(save.name, CoasterExtension, AllExtension);
			var path = stem + extension;
			// Written to a temp file and swapped in, so a canceled write never leaves half a file behind.
			var temp = path + ".tmp";
			var json = JsonUtility.ToJson(save, true);
			if (scenery == null)
			{
				File.WriteAllText(temp, json, Encoding.UTF8);
			}
			else
			{
				var name = Path.GetFileName(stem);
				using (var stream = new FileStream(temp, FileMode.Create)) // One save, in a ZIP it can be opened with.
				using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
				{
					WriteEntry(zip, name + CoasterExtension, json);
					WriteEntry(zip, name + SceneryExtension, JsonUtility.ToJson(scenery));
				}
			}
			// The old file is deleted before the move, so a save that changes extension leaves one
			// file, not two.
			Replace(old, path, temp);
			return path;
		}

		/// <summary>Writes a terrain to a file of its own.</summary>
		public static string WriteScenery(ScenerySave scenery)
		{
			// Names are compared trimmed and without case, so " desert " is refused the same way
			// as "Desert".
			if (IsBundled(scenery.name)) throw new InvalidOperationException($"\"{scenery.name}\" comes with the game; pick another name");
			Directory.CreateDirectory(Folder);
			string old = null;
			if (TryFind(scenery.name, out var existing, terrain: true)) old = existing.path;
			var path = old ?? FreeStem(scenery.name, SceneryExtension) + SceneryExtension;
			var temp = path + ".tmp";
			File.WriteAllText(temp, JsonUtility.ToJson(scenery), Encoding.UTF8);
			Replace(old, path, temp);
			return path;
		}

		static void Replace(string old, string path, string temp)
		{
			// Both files are deleted before the move because File.Move does not overwrite an
			// existing file.
			if (old != null && File.Exists(old)) File.Delete(old);
			if (File.Exists(path)) File.Delete(path);
			File.Move(temp, path);
		}

		static void WriteEntry(ZipArchive zip, string name, string text)
		{
			using (var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Optimal).Open(), new UTF8Encoding(false)))
				writer.Write(text);
		}

		static string ReadEntry(string path, string extension)
		{
			using (var file = File.OpenRead(path))
			using (var zip = new ZipArchive(file, ZipArchiveMode.Read))
			{
				foreach (var entry in zip.Entries)
				{
					if (!HasExtension(entry.Name, extension)) continue;
					// Only the first entry with the extension is read; any later one is ignored.
					using (var reader = new StreamReader(entry.Open(), Encoding.UTF8)) return reader.ReadToEnd();
				}
				return null;
			}
		}

		/// <summary>The scenery in a save; null when there is none, and error says why it could not be read.</summary>
		public static bool TryReadScenery(string path, out ScenerySave scenery, out string error)
		{
			scenery = null;
			error = null;
			// Bundled terrains have no file: their path is the prefix plus the name, looked up in
			// the table read from the app.
			if (path.StartsWith(k_BundledPrefix, StringComparison.Ordinal))
			{
				if (Bundled().TryGetValue(path.Substring(k_BundledPrefix.Length), out scenery)) return true;
				error = "it isn't in this version of the game";
				return false;
			}
			var isScenery = HasExtension(path, SceneryExtension);
			// A plain coaster has no scenery, which counts as success with scenery left null.
			if (!isScenery && !HasExtension(path, AllExtension)) return true;
			try
			{
				var json = isScenery ? File.ReadAllText(path, Encoding.UTF8) : ReadEntry(path, SceneryExtension);
				// A world that holds no terrain entry is read the same way as a coaster on its
				// own.
				if (json == null) return true;
				scenery = JsonUtility.FromJson<ScenerySave>(json);
				// A newer format is refused rather than read, since fields it added would be lost
				// silently.
				if (scenery != null && scenery.format > ScenerySave.CurrentFormat)
				{
					scenery = null;
					error = "its scenery was saved by a newer version of the game";
					return false;
				}
				return true;
			}
			catch (Exception e) { error = e.Message; return false; }
		}

		/// <summary>Null when the file is not a readable save; error then says why.</summary>
		public static CoasterSave Read(string path, out string error)
		{
			try
			{
				var json = HasExtension(path, AllExtension) ? ReadEntry(path, CoasterExtension) : File.ReadAllText(path, Encoding.UTF8);
				if (json == null) { error = "has no coaster in it"; return null; }
				var save = JsonUtility.FromJson<CoasterSave>(json);
				// JsonUtility fills a blank object from text that has none of the fields, so a
				// missing track or station is what marks a file as not being a coaster.
				if (save == null || save.track == null || save.station == null) { error = "isn't a coaster save"; return null; }
				if (save.format > CoasterSave.CurrentFormat) { error = "was saved by a newer version of the game"; return null; }
				// A file whose name field is blank is listed under its file name instead.
				if (string.IsNullOrWhiteSpace(save.name)) save.name = Path.GetFileNameWithoutExtension(path);
				error = null;
				return save;
			}
			catch (Exception e) { error = e.Message; return null; }
		}

		/// <summary>True for a terrain that comes with the game, under any case.</summary>
		public static bool IsBundled(string name)
		{
			// Trim on a null name gives null, which equals no key, so null is never bundled.
			foreach (var key in Bundled().Keys) if (string.Equals(key, name?.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		// The terrains the game comes with, read straight out of the app. Loaded once: the names and contents never change, and a run has no reason to touch them again.
		static Dictionary<string, ScenerySave> Bundled()
		{
			if (s_Bundled != null) return s_Bundled;
			s_Bundled = new Dictionary<string, ScenerySave>();
			// A terrain that fails to parse is logged and left out for the rest of the run, since
			// the table is never rebuilt.
			foreach (var asset in Resources.LoadAll<TextAsset>("Terrains"))
			{
				var name = Path.GetFileNameWithoutExtension(asset.name);
				try
				{
					var save = JsonUtility.FromJson<ScenerySave>(asset.text);
					if (save == null) continue;
					save.name = name;
					s_Bundled[name] = save;
				}
				catch (Exception e) { Debug.LogWarning($"Couldn't read the bundled terrain {name}: {e.Message}"); }
			}
			return s_Bundled;
		}

		// An earlier build copied each bundled terrain into the player's Coasters folder and marked it in the player prefs. They are read from the game now, so those copies are removed once.
		static void RemoveOldBundledCopies()
		{
			if (s_OldCopiesRemoved) return;
			// The flag is set before the work, so a failure is logged once and not retried until
			// the next run.
			s_OldCopiesRemoved = true;
			foreach (var asset in Resources.LoadAll<TextAsset>("Terrains"))
			{
				var name = Path.GetFileNameWithoutExtension(asset.name);
				var key = "BundledTerrain." + name;
				// Only copies marked 1 by the earlier build are touched. Setting the mark to 2
				// afterwards keeps a later run from touching the folder again.
				if (PlayerPrefs.GetInt(key, 0) != 1) continue;
				try
				{
					var path = Path.Combine(Folder, name + SceneryExtension);
					if (File.Exists(path))
					{
						var bytes = File.ReadAllBytes(path);
						// A copy that still matches the game is the record of what came with it, and there is nothing in that worth keeping. Anything else is a terrain the player wrote over the top of it, which stays as their own.
						if (!bytes.AsSpan().SequenceEqual(asset.bytes))
						{
							var save = JsonUtility.FromJson<ScenerySave>(Encoding.UTF8.GetString(bytes));
							// A player-edited copy is kept under a fresh name such as "Mesa
							// (yours)", with "(2)" and so on added if that name is taken.
							var stem = FreeStem($"{name} (yours)", SceneryExtension);
							save.name = Path.GetFileName(stem);
							File.WriteAllText(stem + SceneryExtension, JsonUtility.ToJson(save), Encoding.UTF8);
						}
						// The copy is deleted in both cases: the bundled version is now read from
						// the app.
						File.Delete(path);
					}
					PlayerPrefs.SetInt(key, 2);
					PlayerPrefs.Save();
				}
				catch (Exception e) { Debug.LogWarning($"Couldn't tidy up the old copy of {name}: {e.Message}"); }
			}
		}

		// A coaster's file once had this extension: give it the coaster one.
		static void RenameOldSaves()
		{
			foreach (var path in Directory.GetFiles(Folder, "*" + k_OldExtension))
			{
				if (!string.Equals(Path.GetExtension(path), k_OldExtension, StringComparison.OrdinalIgnoreCase)) continue;
				try
				{
					var stem = Path.Combine(Folder, Path.GetFileNameWithoutExtension(path));
					var target = stem + CoasterExtension;
					// A clash gets a number starting at 2, for example "Loop (2).ccc".
					for (int n = 2; File.Exists(target); n++) target = stem + $" ({n})" + CoasterExtension;
					File.Move(path, target);
				}
				catch (Exception e) { Debug.LogWarning($"Couldn't rename old save {path}: {e.Message}"); }
			}
		}

		static string FreeStem(string name, params string[] extensions)
		{
			var sb = new StringBuilder();
			var trimmed = name.Trim();
			for (int i = 0; i < trimmed.Length; i++)
			{
				var c = trimmed[i];
				// Anything other than letters, digits, spaces, hyphens and underscores becomes
				// "_", so "a/b?" turns into "a_b_". A name with nothing left after trimming uses
				// "Coaster".
				sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' ? c : '_');
			}
			var basic = sb.Length > 0 ? sb.ToString() : "Coaster";
			var stem = Path.Combine(Folder, basic);
			// A stem counts as taken if a file exists under any of the given extensions.
			for (int n = 2; Array.Exists(extensions, e => File.Exists(stem + e)); n++) stem = Path.Combine(Folder, $"{basic} ({n})");
			return stem;
		}
	}

	/// <summary>The track and the station, exactly as they were when saved. The terrain under it is kept in a ScenerySave instead.</summary>
	[Serializable]
	public class CoasterSave
	{
		public const int CurrentFormat = 1;
		public int format = CurrentFormat;
		public string name;
		[Tooltip("Game version that wrote the file.")]
		public string gameVersion;
		[Tooltip("When the file was written, in UTC (ISO 8601).")]
		public string saved;
		public string coasterType;
		[Tooltip("Track smoothing (see TrackBuilder). Files from before it existed load with it on.")]
		public bool smoothing = true;
		/// <summary>
		/// RoundtripKind keeps the UTC marker written by the "o" format, so times from different
		/// saves compare correctly.
		/// </summary>
		public DateTime SavedTime { get { return DateTime.TryParse(saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue; } }
		public StationSave station = new StationSave();
		public TrackSave track = new TrackSave();

		public static CoasterSave Capture(TrackBuilder builder, string name)
		{
			var save = new CoasterSave { name = name, gameVersion = Application.version, saved = DateTime.UtcNow.ToString("o"), coasterType = builder.coasterType.ToString(), smoothing = builder.Smoothing };
			if (builder.station != null)
			{
				save.station.position = builder.station.position;
				// Only the direction it faces: the station is always level, stations are never banked.
				save.station.heading = builder.station.eulerAngles.y;
				if (builder.station.TryGetComponent<CoasterStation>(out var s)) { save.station.entrySpeed = s.entrySpeed; save.station.exitSpeed = s.exitSpeed; save.station.cars = s.carCount; }
			}
			save.track.closed = builder.closed;
			foreach (var anchor in builder.anchors)
			{
				save.track.anchors.Add(new AnchorSave
				{
					position = anchor.position,
					rotation = anchor.rotation,
					segment = SegmentSave.From(anchor.TryGetComponent<TrackPiece>(out var piece) ? piece.segment : default)
				});
			}
			if (builder.closed && builder.stationEntry != null && builder.stationEntry.TryGetComponent<TrackPiece>(out var closing))
				save.track.closingSegment = SegmentSave.From(closing.segment);
			save.track.nextSegment = SegmentSave.From(builder.nextSegment);
			return save;
		}

		public void Apply(TrackBuilder builder)
		{
			if (builder.train != null) builder.train.StopRun(); // a ride at the bottom of a cleared track can have nowhere to go next
			// Unlinking first lets RemoveSegment clear the track from the end the normal way.
			if (builder.closed) builder.ToggleLink(); // lets the loop be cleared normally, keeping the station's entry consistent
			while (builder.anchors.Count > 0) builder.RemoveSegment();
			if (Enum.TryParse(coasterType, out CoasterType type)) builder.SetCoasterType(type, out var _, out var _);
			var coaster = CoasterTypes.Get(builder.coasterType);
			builder.SetSmoothing(smoothing);
			if (builder.station != null)
			{
				builder.station.SetPositionAndRotation(station.position, Quaternion.Euler(0, station.heading, 0));
				if (builder.station.TryGetComponent<CoasterStation>(out var s)) { s.SetEntrySpeed(station.entrySpeed); s.SetExitSpeed(station.exitSpeed); s.SetCarCount(station.cars); }
			}
			builder.nextSegment = default;
			// The segments are created first and the saved poses and settings put on them
			// afterwards. Anchors beyond what the builder actually made are skipped.
			for (int i = 0; i < track.anchors.Count; i++) builder.AddSegment();
			for (int i = 0; i < track.anchors.Count && i < builder.anchors.Count; i++)
			{
				var a = track.anchors[i];
				builder.anchors[i].SetPositionAndRotation(a.position, a.rotation.normalized);
				var piece = builder.anchors[i].GetComponent<TrackPiece>();
				piece.segment = a.segment.ToSettings(coaster);
				// This drops any start remembered from the previous track, so each piece's start
				// follows the restored poses.
				piece.hasSavedStart = false;
			}
			builder.SyncConnector();
			if (track.closed)
			{
				// The closing segment takes its settings from nextSegment when ToggleLink links
				// the loop, so they are set just before it.
				builder.nextSegment = track.closingSegment.ToSettings(coaster);
				builder.ToggleLink();
				if (builder.stationEntry != null && builder.stationEntry.TryGetComponent<TrackPiece>(out var closing)) closing.hasSavedStart = false;
			}
			builder.nextSegment = track.nextSegment.ToSettings(coaster);
			builder.NotifySegmentsChanged();
			if (builder.train != null) builder.train.StopRun();
		}
	}

	[Serializable]
	public class StationSave
	{
		public Vector3 position;
		[Tooltip("The station is always level, so only its heading is kept, in degrees.")]
		public float heading;
		[Tooltip("Full-size m/s.")]
		public float entrySpeed = CoasterStation.EntrySpeedRange.defaultValue, exitSpeed = CoasterStation.ExitSpeedRange.defaultValue;
		public int cars = (int)CoasterStation.CarCountRange.defaultValue;
	}

	[Serializable]
	public class TrackSave
	{
		[Tooltip("True when the last anchor links back into the station.")]
		public bool closed;
		[Tooltip("In order from the station exit. Each holds the segment that ends at it.")]
		public List<AnchorSave> anchors = new List<AnchorSave>();
		[Tooltip("The segment from the last anchor back into the station, when closed.")]
		public SegmentSave closingSegment = new SegmentSave();
		[Tooltip("Type and settings the next added segment gets.")]
		public SegmentSave nextSegment = new SegmentSave();
	}

	[Serializable]
	public class AnchorSave
	{
		public Vector3 position;
		public Quaternion rotation = Quaternion.identity;
		public SegmentSave segment = new SegmentSave();
	}

	[Serializable]
	public class SegmentSave
	{
		public string type = SegmentType.Track.ToString();
		[Tooltip("Full-size m/s.")]
		public float speed;
		[Tooltip("Full-size m/s².")]
		public float force;

		public static SegmentSave From(SegmentSettings settings) => new SegmentSave { type = settings.type.ToString(), speed = settings.speed, force = settings.force };

		public SegmentSettings ToSettings(CoasterTypeInfo coaster)
		{
			// An unknown type name, or one this coaster type doesn't allow, loads as a default
			// segment. Values outside the ranges of the new type are clamped into them.
			if (!Enum.TryParse(type, out SegmentType t) || !coaster.Allows(t)) return default;
			var info = SegmentTypes.Get(t);
			var settings = SegmentSettings.Default(t);
			if (info.speed.Exists) settings.speed = Mathf.Clamp(speed, info.speed.min, info.speed.max);
			if (info.force.Exists) settings.force = Mathf.Clamp(force, info.force.min, info.force.max);
			return settings;
		}
	}

	/// <summary>The land and water of a creation, without the coaster. Only the ones the game ships with are inside the app.</summary>
	[Serializable]
	public class ScenerySave
	{
		public const int CurrentFormat = 2;
		public int format = CurrentFormat;
		[Tooltip("Name the player gave it, for a .ccs saved on its own.")]
		public string name;
		[Tooltip("Game version that wrote the file.")]
		public string gameVersion;
		[Tooltip("When it was saved, as an ISO 8601 UTC time.")]
		public string saved;
		public TerrainSave terrain;

		public DateTime SavedTime => DateTime.TryParse(saved, null, System.Globalization.DateTimeStyles.RoundtripKind, out var t) ? t : DateTime.MinValue;

		/// <summary>The land and the water on it.</summary>
		public static ScenerySave Capture(CoasterTerrain terrain, string name = null) => new ScenerySave
		{
			name = name,
			gameVersion = Application.version,
			saved = DateTime.UtcNow.ToString("o"),
			terrain = terrain != null ? terrain.Capture() : null,
		};

		/// <summary>When nothing was there to carry.</summary>
		public bool IsEmpty => terrain == null || terrain.resolution < 2;

		/// <summary>Puts a creation's scenery on the terrain; save may be null when the creation has none of its own.</summary>
		public static void Apply(ScenerySave save, CoasterTerrain terrain)
		{
			if (terrain != null) terrain.Load(save?.terrain);
		}
	}

	/// <summary>The land: a grid of voxel columns, or of height samples when the terrain is just a heightmap, and the water on it.</summary>
	[Serializable]
	public class TerrainSave
	{
		[Tooltip("Width and depth in meters, centered on the world origin.")]
		public float size;
		[Tooltip("Vertices (voxel columns) along each side.")]
		public int resolution;
		[Tooltip("Voxels up each column; 0 for a heightmap.")]
		public int layers;
		public float minHeight, maxHeight;
		public string heights;
		public string paint;
		public float densityRange;
		public string density;
		public string voxelPaint;
		public WaterSave[] water;
	}

	[Serializable]
	public class WaterSave
	{
		public float x, y, z;
		public float level;
		public string type;
	}
}
