/*
 * Wraps a ResourceManager built from an assembly. For non-English cultures it first looks names up
 * in a .resx file on disk named after the culture's two-letter language code. It falls back to the
 * assembly's resources when the file has no entry or can't be loaded. The .resx set is loaded at
 * most once and cached until ReleaseAllResources clears it.
 */
using System;

using System.Resources;
using System.Reflection;
using System.IO;
using System.Globalization;

using EnterpriseDT.Util.Debug;

namespace EnterpriseDT.Net.ObroVo {
	/// <summary>
	/// Ensures strings are localized and then gets remaining ones from default build-time language assembly;
	/// All returns are cached.
	/// </summary>
	public class LocalizedResourceManager : ResourceManager {

		private Logger log = Logger.GetLogger("LocalizedResourceManager");

		private ResourceManager buildResourceManager;
		private string resourceDirectory;
		private string baseResXFileName;

		private ResourceSet localizedResources;
		/// <summary>
		/// Set before the load is tried, so a failing load is not repeated, and later calls get the
		/// null cached set.
		/// </summary>
		private bool triedLocalResources;

		public LocalizedResourceManager(string baseName, Assembly assembly, string resourceDirectory, string baseResXFileName) {
			buildResourceManager = new System.Resources.ResourceManager(baseName, assembly);
			this.resourceDirectory = resourceDirectory;
			this.baseResXFileName = baseResXFileName;
		}

		public override string BaseName {
			get {
				return buildResourceManager.BaseName;
			}
		}

		public override bool IgnoreCase {
			get {
				return buildResourceManager.IgnoreCase;
			}
			set {
				buildResourceManager.IgnoreCase = value;
			}
		}

		public override Type ResourceSetType {
			get {
				return buildResourceManager.ResourceSetType;
			}
		}

		private ResourceSet InitResourceSet(CultureInfo culture) {
			if (culture == null) {
				culture = CultureInfo.CurrentCulture;
			}
			// English cultures never use the .resx file and fall through to the assembly
			// resources.
			if (culture.TwoLetterISOLanguageName != "en") {
				try {
					if (!triedLocalResources) {
						triedLocalResources = true;
						string directory = resourceDirectory;
						// For example, base "Strings" and culture fr-FR give "Strings.fr.resx" in
						// resourceDirectory. Only one set is cached, so a later call with another
						// non-English culture gets the set loaded for the first one.
						string fileName = baseResXFileName + "." + culture.TwoLetterISOLanguageName + ".resx";
						localizedResources = new ResXResourceSet(Path.Combine(directory, fileName));
					}
					return localizedResources;
				} catch (Exception ex) {
				    log.Error(ex);
				    // drop through
				}
			}
			return null;
		}

		#region Overrides

		/// <summary>
		/// Skips the .resx lookup and asks the assembly resources with a null culture, as the
		/// one-argument GetString does.
		/// </summary>
		public override object GetObject(string name) {
			return buildResourceManager.GetObject(name, null);
		}

		public override object GetObject(string name, CultureInfo culture) {
			var localized = InitResourceSet(culture);
			if (localized != null) {
				var obj = localized.GetObject(name);
				if (obj != null) {
					return obj;
				}
			}
			return buildResourceManager.GetObject(name, culture);
		}

		public override ResourceSet GetResourceSet(CultureInfo culture, bool createIfNotExists, bool tryParents) {
			var localized = InitResourceSet(culture);
			if (localized == null) {
				return buildResourceManager.GetResourceSet(culture, createIfNotExists, tryParents);
			}
			return localized;
		}

		public UnmanagedMemoryStream GetStream(string name) {
			return buildResourceManager.GetStream(name, null);
		}

		public UnmanagedMemoryStream GetStream(string name, CultureInfo culture) {
			return buildResourceManager.GetStream(name, culture);
		}

		public override string GetString(string name) {
			return buildResourceManager.GetString(name, null);
		}

		public override string GetString(string name, CultureInfo culture) {
			var localized = InitResourceSet(culture);
			if (localized != null) {
				string str = localized.GetString(name);
				if (str != null) {
					return str;
				}
			}
			return buildResourceManager.GetString(name, culture);
		}

		public override void ReleaseAllResources() {
			buildResourceManager.ReleaseAllResources();
			localizedResources = null;
			// Clearing the flag lets the next lookup load the .resx file again.
			triedLocalResources = false;
		}
		#endregion

	}
}
