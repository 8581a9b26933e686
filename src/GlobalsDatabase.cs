using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using GTA.Native;

namespace iFruitJailbreak {
	/// <summary>Thrown when the indices for the running GTA version cannot be resolved.</summary>
	internal sealed class GlobalsVersionException : Exception {
		internal GlobalsVersionException(String message) : base(message) { }
	}

	/// <summary>
	/// Holds the per-GTA-version global indices, loaded at runtime instead of being hardcoded.
	///
	/// The compiled mod deliberately contains no version-specific global addresses.  On startup the
	/// mod reads the online version of the game that is actually running and then fetches
	/// 'ifruit_globals.ini' from the project repository, where every section is named for a GTA
	/// version.  Only the indices referenced by the loaded code are part of the database.
	///
	/// The download is cached beside the script DLL (tagged with the version it was built for), so
	/// subsequent launches work offline and the repository is only consulted when the game updates.
	/// When a game update ships an unknown build, add a section for it to 'ifruit_globals.ini' -
	/// no script changes are required.
	/// </summary>
	internal sealed class GlobalsDatabase {
		// IFRUIT_GLOBALS_URL points the download elsewhere, e.g. at a local copy (file:// works too).
		private static String RepoRawUrl => Environment.GetEnvironmentVariable("IFRUIT_GLOBALS_URL") ?? "https://downloads.example/ifruitjailbreak/main/ifruit_globals.ini";
		private const String CacheFileName = "ifruit_globals";
		private const Int32 CacheSchema  = 2;                  // bump when the on-disk cache format changes

		private readonly Dictionary<String, Int32> _values;
		internal String Version { get; }

		private GlobalsDatabase(String version, Dictionary<String, Int32> values) {
			Version = version;
			_values = values;
		}

		internal Int32 Get(String key) {
			Int32 value;
			if(_values.TryGetValue(key, out value)) {
				return value;
			}
			throw new GlobalsVersionException("iFruit Jailbreak: global index '" + key + "' is missing for GTA version '" + Version + "'. Add it to 'ifruit_globals.ini' on GitHub.");
		}

		/// <summary>Returns the indices for the detected GTA version, loading them if needed.</summary>
		internal static GlobalsDatabase Load() {
			String detected = GetOnlineVersion();

			String cachePath = Path.Combine(ScriptsDirectory(), CacheFileName);
			GlobalsDatabase cached = TryLoadCache(cachePath, detected);
			if(cached != null) {
				return cached;
			}

			String text = Download();
			Dictionary<String, Dictionary<String, Int32>> sections = ParseSections(text);

			String selected = ResolveSection(sections, detected);
			if(selected == null) {
				throw new GlobalsVersionException("iFruit Jailbreak: GTA version '" + detected + "' is not supported. No matching section exists in 'ifruit_globals.ini' on GitHub - add one for this version and try again.");
			}

			GlobalsDatabase db = new GlobalsDatabase(selected, sections[selected]);
			TrySaveCache(cachePath, detected, db);
			return db;
		}

		/// <summary>The online version of the running game, or empty if unknown.</summary>
		private static String GetOnlineVersion() {
			try {
				return Function.Call<String>((Hash)0xFCA9373EF340AC0A) ?? String.Empty;
			} catch {
				return String.Empty;
			}
		}

		/// <summary>
		/// Picks the repository section to use for the detected build:
		/// the exact match if one exists; if no version could be detected, the highest version
		/// section (treated as the latest game release).
		/// </summary>
		private static String ResolveSection(Dictionary<String, Dictionary<String, Int32>> sections, String detected) {
			if(!String.IsNullOrEmpty(detected) && sections.ContainsKey(detected)) {
				return detected;
			}
			if(!String.IsNullOrEmpty(detected)) {
				return null; // an unknown but real build - don't guess, surface the problem
			}
			String best = null;
			Int32 bestRank = Int32.MinValue;
			foreach(String name in sections.Keys) {
				Int32 rank = VersionRank(name);
				if(rank > bestRank) {
					bestRank = rank;
					best = name;
				}
			}
			return best;
		}

		/// <summary>Orders versions such as "1.73" above "1.72".</summary>
		private static Int32 VersionRank(String version) {
			if(String.IsNullOrEmpty(version)) {
				return Int32.MinValue;
			}
			String[] parts = version.Split('.');
			Int32 major = 0;
			Int32 minor = 0;
			if(parts.Length > 0) Int32.TryParse(parts[0], out major);
			if(parts.Length > 1) Int32.TryParse(parts[1], out minor);
			return (major * 1000) + minor;
		}

		// ------------------------------------------------------------------------------ download

		private static String Download() {
			try {
				ServicePointManager.SecurityProtocol = ServicePointManager.SecurityProtocol | SecurityProtocolType.Tls12;
				using(WebClient client = new WebClient()) {
					client.Encoding = Encoding.UTF8;
					client.Headers[HttpRequestHeader.UserAgent] = "iFruitJailbreak";
					return client.DownloadString(RepoRawUrl);
				}
			} catch(Exception ex) {
				throw new GlobalsVersionException("iFruit Jailbreak: failed to download the global-index database from GitHub (" + RepoRawUrl + "). " + ex.Message);
			}
		}

		/// <summary>
		/// Parses the repository file.  Sections are written [version], keys are constant names and
		/// values are integer global indices; ';' or '#' begins a comment line.
		/// </summary>
		private static Dictionary<String, Dictionary<String, Int32>> ParseSections(String text) {
			Dictionary<String, Dictionary<String, Int32>> sections = new Dictionary<String, Dictionary<String, Int32>>(StringComparer.OrdinalIgnoreCase);
			Dictionary<String, Int32> current = null;

			foreach(String raw in SplitLines(text)) {
				String line = raw.Trim();
				if(line.Length == 0 || line[0] == ';' || line[0] == '#') {
					continue;
				}
				if(line[0] == '[' && line[line.Length - 1] == ']') {
					String name = line.Substring(1, line.Length - 2).Trim();
					current = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);
					sections[name] = current;
					continue;
				}
				if(current == null) {
					continue;
				}
				String key;
				Int32 value;
				if(TryParseKeyValue(line, out key, out value)) {
					current[key] = value;
				}
			}
			return sections;
		}

		private static Boolean TryParseKeyValue(String line, out String key, out Int32 value) {
			key = null;
			value = 0;
			Int32 eq = line.IndexOf('=');
			if(eq <= 0) {
				return false;
			}
			key = line.Substring(0, eq).Trim();
			String raw = line.Substring(eq + 1).Trim();
			return key.Length > 0 && Int32.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
		}

		private static IEnumerable<String> SplitLines(String text) {
			return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
		}

		// --------------------------------------------------------------------------------- cache

		/// <summary>
		/// Reads the cache if it is for the build that is currently running and has the expected
		/// shape; otherwise returns null so the repository is consulted again.
		/// </summary>
		private static GlobalsDatabase TryLoadCache(String cachePath, String detected) {
			try {
				if(!File.Exists(cachePath)) {
					return null;
				}
				String cachedVersion = null;
				Int32 cachedSchema = 0;
				Dictionary<String, Int32> values = new Dictionary<String, Int32>(StringComparer.OrdinalIgnoreCase);

				foreach(String raw in File.ReadAllLines(cachePath)) {
					String line = raw.Trim();
					if(line.Length == 0 || line[0] == ';' || line[0] == '#') {
						continue;
					}
					String key;
					String value;
					if(!TryParseString(line, out key, out value)) {
						continue;
					}
					if(key.Equals("version", StringComparison.OrdinalIgnoreCase)) {
						cachedVersion = value;
						continue;
					}
					if(key.Equals("dbschema", StringComparison.OrdinalIgnoreCase)) {
						Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out cachedSchema);
						continue;
					}
					Int32 intValue;
					if(Int32.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out intValue)) {
						values[key] = intValue;
					}
				}

				if(cachedVersion == null || !VersionsEqual(cachedVersion, detected) || cachedSchema != CacheSchema || values.Count == 0) {
					return null;
				}
				return new GlobalsDatabase(cachedVersion, values);
			} catch {
				return null;
			}
		}

		private static void TrySaveCache(String cachePath, String detected, GlobalsDatabase db) {
			try {
				StringBuilder sb = new StringBuilder();
				sb.AppendLine("; iFruit Jailbreak cached global indices - auto-generated, do not edit.");
				sb.AppendLine("; Delete this file to force a fresh download.");
				sb.AppendLine("version=" + detected);
				sb.AppendLine("dbschema=" + CacheSchema.ToString(CultureInfo.InvariantCulture));
				foreach(KeyValuePair<String, Int32> kvp in db._values) {
					sb.AppendLine(kvp.Key + "=" + kvp.Value.ToString(CultureInfo.InvariantCulture));
				}
				File.WriteAllText(cachePath, sb.ToString(), Encoding.UTF8);
			} catch {
				// Caching is best effort - the database is already in memory.
			}
		}

		private static Boolean TryParseString(String line, out String key, out String value) {
			key = null;
			value = null;
			Int32 eq = line.IndexOf('=');
			if(eq < 0) {
				return false;
			}
			key = line.Substring(0, eq).Trim();
			value = line.Substring(eq + 1).Trim();
			return key.Length > 0;
		}

		private static Boolean VersionsEqual(String a, String b) {
			return String.Equals(a ?? String.Empty, b ?? String.Empty, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>Directory of the running script DLL, which is also where the mod is launched from.</summary>
		private static String ScriptsDirectory() {
			try {
				String baseDir = AppDomain.CurrentDomain.BaseDirectory;
				if(!String.IsNullOrEmpty(baseDir)) {
					return baseDir;
				}
			} catch { }
			try {
				String location = System.Reflection.Assembly.GetExecutingAssembly().Location;
				if(!String.IsNullOrEmpty(location)) {
					return Path.GetDirectoryName(location);
				}
			} catch { }
			return ".";
		}
	}
}
