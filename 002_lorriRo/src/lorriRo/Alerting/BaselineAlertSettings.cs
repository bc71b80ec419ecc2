/*
 * Keeps one settings store per baseline mode, loading each from its asset file the first time it
 * is asked for and reusing that instance afterwards. When the asset can't be read, a default store
 * for the mode is built, completed and written back as XML.
 */
using System;
using IOPath = System.IO.Path;
using IOFile = System.IO.File;

namespace lorriRo.Alerting
{
	public static class BaselineAlertSettings
	{
		/// <summary>
		/// Indexed by the baseline mode's integer value, with four slots.
		/// </summary>
		private static AlertSettingsStore[] _BaselineAlertSettings = new AlertSettingsStore[4];

		public static AlertSettingsStore GetBaselineStore(BaselineMode baseline)
		{
			var result = _BaselineAlertSettings[(int) baseline];
			// A null slot means not loaded yet; a failed load still caches the default store built
			// below.
			if (result == null)
			{
				result = _BaselineAlertSettings[(int)baseline] = LoadBaseline(baseline);
			}
			return result;
		}

		private static AlertSettingsStore LoadBaseline(BaselineMode baseline)
		{
			//----------------------------------------------------------------
			// Load existing file
			//----------------------------------------------------------------

			AlertSettingsStore result = null;
			bool loadFailed = false;

			var filepath = AlertSettingsStore.GetBaselineFilePath(baseline);

			try
			{
				// Load logs its own XML errors and returns null, so this catch only sees what
				// escapes it, such as failures on the binary copy.
				result = AlertSettingsStore.Load(filepath);
			}
			catch (Exception ex)
			{
				Log.Error("Failed to load/deserialize baseline "+baseline+ ". Attempting to load '"+filepath+"'", ex);
				loadFailed = true;
			}

			if (result != null)
			{
				return result;
			}

			Log.Warn("Unable to load baseline file: " + filepath);

			//----------------------------------------------------------------
			// Create a new one
			//----------------------------------------------------------------

			result = new AlertSettingsStore
			{
				Baseline = baseline
			};

			//----------------------------------------------------------------
			// Handle missing parts of it
			//----------------------------------------------------------------

			result.EnsureComplete();

			//----------------------------------------------------------------
			// Write to file
			//----------------------------------------------------------------

			if (!loadFailed || !IOFile.Exists(filepath))
			{
				// Writes defaults when the file is absent or when Load returned null without
				// throwing; an existing file that made Load throw is left untouched.
				result.Save(filepath);
			}

			return result;
		}

	}
}
