/*
 * Loads include and exclude rules from an XML file and decides whether a path takes part in hybrid
 * backup. Rules are kept sorted by PathComparer so that deeper paths are tested before their
 * parent folders. IsFileIncludedInHybrid walks them in that order and stops at the first exact
 * file match, the first folder rule with an Include mask, or the first matching Exclude mask; if
 * none decides, the path is included. Init must run before any check when filters are enabled.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using Ionic.Zip;
using Dalvonia;
using Dalvonia.CommonTypes;

namespace Dalvonia
{
	/// <summary>
	/// A Path of "$$ALL$$" marks a rule that applies to every path, whatever its prefix.
	/// </summary>
	public struct HybridFilter
	{
		public string Path { get; set; }
		public HybridFilterType Type { get; set; }
		public HybridFilterMaskType MaskType { get; set; }
		public string Mask { get; set; }
		public Regex RegularExpression { get; set; }
		public bool IsRegEx { get; set; }
		public bool IsAllFiles
		{
			get { return String.CompareOrdinal(Path, "$$ALL$$") == 0; }
		}
	}

	/// <summary>
	/// Paths with more separators sort first, and ties are broken by case-insensitive ordinal
	/// order. For example, "c:\a\b\" counts 2 and comes before "c:\a\", which counts 1. "$$ALL$$"
	/// counts 0, so it sorts after every rule that contains a separator.
	/// </summary>
	internal class PathComparer : IComparer<string>
	{
		public int Compare(string X, string Y)
		{
			int nCounterX = SlashCounter(X);
			int nCounterY = SlashCounter(Y);

			if (nCounterX < nCounterY)
			{
				return 1;
			}
			if (nCounterX > nCounterY)
			{
				return -1;
			}
			return String.Compare(X, Y, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Counts all slashes in path string;
		/// </summary>
		public static int SlashCounter(string stPath)
		{
			// The last character is skipped, so a trailing separator does not change the count:
			// "c:\a" and "c:\a\" both give 1. An empty string gives 0, and null throws.
			int iResult = 0;
			for (int i = 0; i < stPath.Length - 1; i++)
			{
				if (stPath[i] == '/' || stPath[i] == '\\')
				{
					iResult++;
				}
			}
			return iResult;
		}
	}

	/// <summary>
	/// hybrid filters management and application;
	/// </summary>
	public class HybridFiltersManager
	{
		private readonly Settings _settings = Settings.GetInstance();

		/// <summary>
		/// Keys are lowercased before insertion. The field is set to null when loading fails.
		/// </summary>
		private SortedDictionary<string, HybridFilter> _filtersList = new SortedDictionary<string, HybridFilter>(new PathComparer());

		public bool IsInitialized { get; set; }

		public void Init()
		{
			IsInitialized = false;

			if (_settings._Configurations.EnableHybridFilters)
			{
				IsInitialized = LoadHybridFilters();
			}
		}

		/// <summary>
		/// Expects a HybridFilters root with Filter elements whose text is the path. Any exception,
		/// including a missing file or an invalid regular expression, is logged and discards the
		/// whole list.
		/// </summary>
		private bool LoadHybridFilters()
		{
			string filterPath = _settings._DalvoniaPaths.HybridFiltersPath;

			try
			{
				if (!File.Exists(filterPath))
				{
					throw new Exception(String.Format("File does not exist: {0}", filterPath));
				}

				var xmlDoc = new XmlDocument();
				// A null resolver stops XmlDocument from fetching external DTDs or entities while
				// loading.
				xmlDoc.XmlResolver = null;
				xmlDoc.Load(filterPath);

				var filterNodes = xmlDoc.SelectNodes("HybridFilters/Filter");

				if (filterNodes == null)
				{
					throw new Exception("Could not load Hybrid filters");
				}

				foreach (XmlNode filterNode in filterNodes)
				{
					if (!String.IsNullOrEmpty(filterNode.InnerText))
					{
						var newFilter = new HybridFilter();
						newFilter.Path = filterNode.InnerText;
						if (filterNode.Attributes != null)
						{
							if (filterNode.Attributes["Type"] != null)
							{
								// Only "0" means File; any other value, such as "1" or "x", means
								// Folder.
								newFilter.Type = filterNode.Attributes["Type"].InnerText == "0"
								                 	? HybridFilterType.File
								                 	: HybridFilterType.Folder;
							}
							else
							{
								newFilter.Type = HybridFilterType.File;
							}

							if (newFilter.Type == HybridFilterType.Folder && !newFilter.IsAllFiles)
							{
								newFilter.Path = PathHelper.AddBS(newFilter.Path);
							}

							if (filterNode.Attributes["Mask"] != null)
							{
								newFilter.Mask = filterNode.Attributes["Mask"].InnerText;
							}

							if (filterNode.Attributes["MaskType"] != null)
							{
								newFilter.MaskType = filterNode.Attributes["MaskType"].InnerText == "0"
								                     	? HybridFilterMaskType.Include
								                     	: HybridFilterMaskType.Exclude;
							}

							if (filterNode.Attributes["IsRegEx"] != null)
							{
								newFilter.IsRegEx = filterNode.Attributes["IsRegEx"].InnerText == "1";
							}

							// Wildcard masks are converted once at load time, so every mask is
							// matched later through a single Regex.
							if (!String.IsNullOrEmpty(newFilter.Mask) && !newFilter.IsRegEx)
							{
								newFilter.Mask = RegexMaker.ConvertWildCardsToRegEx(newFilter.Mask);
								newFilter.IsRegEx = true;
							}

							if (!String.IsNullOrEmpty(newFilter.Mask))
							{
								newFilter.RegularExpression = new Regex(newFilter.Mask);
							}
						}

						// The first rule for a path wins; later duplicates that differ only in
						// case are ignored.
						if (_filtersList.ContainsKey(newFilter.Path.ToLower()) == false)
						{
							_filtersList[newFilter.Path.ToLower()] = newFilter;
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				CoreStaticMembers.ologger.LogException("Failed reading Hybrid+ filters", ex);
			}

			_filtersList = null;
			return false;
		}

		/// <summary>
		/// Checks if the path is included in hybrid or excuded
		/// </summary>
		public bool IsFileIncludedInHybrid(string path)
		{
			if (_settings._Configurations.EnableHybridFilters == false)
			{
				return true;
			}

			if (IsInitialized == false)
			{
				CoreStaticMembers.ologger.LogError("Hybrid filters are not initialized");
				return false;
			}

			if (String.IsNullOrEmpty(path))
			{
				return false;
			}

			foreach (HybridFilter hybridFilter in _filtersList.Values)
			{
				if (hybridFilter.Type == HybridFilterType.File)
				{
					if (String.Compare(hybridFilter.Path, path, StringComparison.OrdinalIgnoreCase) == 0)
					{
						return true;
					}
					continue;
				}

				// Folder rules match by a case-insensitive prefix as long as the rule's path. For
				// example, "C:\Data\" matches "c:\data\x.txt". The all-files rule matches any
				// path.
				if (String.Compare(hybridFilter.Path, 0, path, 0, hybridFilter.Path.Length, true) != 0 &&
					hybridFilter.IsAllFiles == false)
				{
					continue;
				}

				// this is a folder
				if (!String.IsNullOrEmpty(hybridFilter.Mask) == false)
				{
					continue;
				}

				// An Include mask decides the result outright: a path under the folder that does
				// not match is rejected, and shallower rules are never consulted.
				if (hybridFilter.MaskType == HybridFilterMaskType.Include)
				{
					return hybridFilter.RegularExpression.IsMatch(path);
				}

				// An Exclude mask rejects only on a match; otherwise checking continues with the
				// next, shallower rule.
				if (hybridFilter.MaskType == HybridFilterMaskType.Exclude)
				{
					if (hybridFilter.RegularExpression.IsMatch(path))
					{
						CoreStaticMembers.ologger.LogError(String.Format("File: \"{0}\" is excluded from hybrid", path));
						return false;
					}
				}
			}
			return true;
		}
	}
}
