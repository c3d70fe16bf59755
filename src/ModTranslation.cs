/*
 * Loads a flat string-to-string translation table once, choosing the file by the first two letters
 * of the game's current culture and falling back to English. Str uses that table to translate
 * English source text before building a localized string. The JSON is read with a regex over
 * quoted key/value pairs rather than a full parser.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mafi;
using Mafi.Localization;
using UnityEngine;

namespace MyAirshipMod
{
	internal static class ModTranslation
	{
		private static readonly Dictionary<string, string> s_translations = new Dictionary<string, string>();
		private static bool s_initialized;

		public static void Initialize(string modRootPath)
		{
			// The flag is set before loading, so a failed load is never retried and Get then
			// returns the English text unchanged.
			if (s_initialized) return;
			s_initialized = true;

			try
			{
				string cultureId = LocalizationManager.CurrentLangInfo.CultureInfoId;
				// For example, a culture id of zh-CN loads zh.json; an id shorter than two
				// characters uses en.
				string langCode = cultureId.Length >= 2 ? cultureId.Substring(0, 2) : "en";

				string translationsDir = Path.Combine(modRootPath, "translations");
				string filePath = Path.Combine(translationsDir, langCode + ".json");
				if (!File.Exists(filePath))
				{
					filePath = Path.Combine(translationsDir, "en.json");
				}

				if (File.Exists(filePath))
				{
					s_translations.Clear();
					string jsonStr = File.ReadAllText(filePath);
					Dictionary<string, string> loaded = ParseJson(jsonStr);
					s_translations.AddRange(loaded);
				}
			}
			catch (Exception ex)
			{
				Log.Warning("[MyAirshipMod] Failed to load translations: " + ex.Message);
			}
		}

		public static string Get(string englishText)
		{
			string result;
			if (s_translations.TryGetValue(englishText, out result))
			{
				return result;
			}
			return englishText;
		}

		public static LocStr Str(string id, string enUs, string comment = "")
		{
			string translated = Get(enUs);
			// The looked-up translation, or the English text when there is none, is passed in
			// place of enUs.
			return LocalizationManager.GetLocalizedString0Arg(id, translated, comment, false, false);
		}

		private static Dictionary<string, string> ParseJson(string json)
		{
			var dict = new Dictionary<string, string>();
			// Only pairs with a quoted string value match; numbers, nested objects and arrays are
			// skipped, and a later duplicate key overwrites an earlier one.
			var matches = System.Text.RegularExpressions.Regex.Matches(json,
				"\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
			foreach (System.Text.RegularExpressions.Match m in matches)
			{
				string key = Unescape(m.Groups[1].Value);
				string val = Unescape(m.Groups[2].Value);
				dict[key] = val;
			}
			return dict;
		}

		private static string Unescape(string s)
		{
			return System.Text.RegularExpressions.Regex.Replace(s, "\\\\([\"\\\\nt])",
				m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value == "t" ? "\t" : m.Groups[1].Value);
		}

		private static void AddRange(this Dictionary<string, string> dict, Dictionary<string, string> other)
		{
			foreach (var kvp in other)
			{
				dict[kvp.Key] = kvp.Value;
			}
		}
	}
}
