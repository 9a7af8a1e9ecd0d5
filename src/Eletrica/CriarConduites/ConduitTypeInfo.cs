/*
 * Wraps a Revit conduit type with its nominal diameters and allowed bend angles, and raises
 * property-change notifications so it can be bound to a UI. GetAvailableDiameters tries several
 * sources in turn and returns at the first that yields sizes: segment sizes from the type's
 * routing preferences, then the project's conduit size settings matched by name, then every size
 * in the project, and finally a fixed list. Name matching first tries exact and substring
 * comparison, then scores token overlap against FuzzyMatchThreshold. CombineAngles merges the bend
 * allowances of two types into the set both can accept.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using ElviRel.Utils;

namespace ElviRel.Comandos.Eletrica.CriarConduites
{
    public partial class ConduitTypeInfo : INotifyPropertyChanged
    {
        /// <summary>
        /// Minimum token-overlap score for a size-settings entry to count as a match. For example,
        /// {Schedule, 40} against {Schedule, 80} scores 1/2 = 0.5, which still passes.
        /// </summary>
        private const double FuzzyMatchThreshold = 0.5;

        public ConduitType ConduitType { get; }
        private string _typeName;
        public string TypeName
        {
            get => _typeName;
            private set
            {
                _typeName = value;
                OnPropertyChanged(nameof(TypeName));
            }
        }
        public IReadOnlyList<double> AvailableDiameters { get; }
        public AllowedBends SupportedAngles { get; }

        /// <summary>
        /// anglesPerType is looked up by the conduit type's id, and a type with no entry falls back
        /// to _45Degrees. The diameter list is stored as given, so callers build it beforehand,
        /// typically with GetAvailableDiameters.
        /// </summary>
        public ConduitTypeInfo(ConduitType conduitType, IReadOnlyList<double> projectDiameters, Dictionary<ElementId, AllowedBends> anglesPerType)
        {
            ConduitType = conduitType;
            TypeName = conduitType.Name;
            AvailableDiameters = projectDiameters;
            SupportedAngles = anglesPerType.TryGetValue(conduitType.Id, out var angle) ? angle : AllowedBends._45Degrees;
        }

        // Words ignored when comparing conduit type names
        private static readonly HashSet<string> IgnoreWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "EMT", "Rigid", "PVC", "Liquid", "Tight", "Seal", "Flexible"
        };

        // Token replacements applied before comparing names
        private static readonly Dictionary<string, string> BadNamesMappings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "ENT", "Metallic_ENT" },
            { "Non-Metallic_CDC", "CDC_Plastico" },
            { "Non-Metallic_RCC", "RCC_Plastico" }
        };

        /// <summary>
        /// Returns a case-insensitive token set, so duplicates collapse and word order is ignored.
        /// For example, "PVC Schedule 40" gives {Schedule, 40} because "PVC" is in IgnoreWords.
        /// Empty or whitespace input gives an empty set, which callers treat as "nothing to match".
        /// </summary>
        private static HashSet<string> NormalizeString(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Spaces, hyphens, parentheses, commas and double quotes all act as separators.
            var splitTokens = input.Split(new[] { ' ', '-', '(', ')', ',', '\"' }, StringSplitOptions.RemoveEmptyEntries);
            var tokens = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in splitTokens)
            {
                var trimmed = t.Trim();
                if (trimmed.Length > 0 && !IgnoreWords.Contains(trimmed))
                    tokens.Add(trimmed);
            }
            return tokens;
        }

        /// <summary>
        /// Edits the set in place, replacing each token that is a mapping key with its mapped
        /// value. Removals and additions are collected first because the set cannot be modified
        /// while the mapping loop reads it.
        /// </summary>
        private static void ApplyAbbreviationMappings(HashSet<string> tokens)
        {
            if (tokens == null || tokens.Count == 0) return;
            
            var toRemove = new List<string>();
            var toAdd = new List<string>();
            
            foreach (var kvp in BadNamesMappings)
            {
                if (tokens.Contains(kvp.Key))
                {
                    toRemove.Add(kvp.Key);
                    toAdd.Add(kvp.Value);
                }
            }
            
            foreach (var r in toRemove) tokens.Remove(r);
            foreach (var a in toAdd) tokens.Add(a);
        }

        /// <summary>
        /// Scores overlap as shared tokens divided by the size of the larger set, giving a value
        /// from 0 to 1. For example, {A, B} against {A, B, C} gives 2/3. If either set is empty or
        /// null, the score is 0.
        /// </summary>
        private static double CalculateJaccardSimilarity(HashSet<string> tokensA, HashSet<string> tokensB)
        {
            if (tokensA == null || tokensB == null || tokensA.Count == 0 || tokensB.Count == 0)
                return 0.0;

            int intersection = tokensA.Count(tokensB.Contains);
            int maxCount = Math.Max(tokensA.Count, tokensB.Count);
            return maxCount > 0 ? (double)intersection / maxCount : 0.0;
        }

        /// <summary>
        /// Tokenizes and maps both the requested name and each candidate key the same way, then
        /// keeps the highest score at or above the threshold. Candidates whose tokens all drop out
        /// are skipped. Returns null when nothing qualifies, or when the requested name itself
        /// yields no tokens.
        /// </summary>
        private static (string ExactKey, double Score)? FindBestFuzzyMatch(string requestedName, IEnumerable<KeyValuePair<string, Autodesk.Revit.DB.Electrical.ConduitSizes>> candidates)
        {
            var reqTokens = NormalizeString(PrepareName(requestedName));
            ApplyAbbreviationMappings(reqTokens);
            if (reqTokens.Count == 0) return null;

            string bestKey = null;
            double bestScore = 0.0;
            int bestLengthDiff = int.MaxValue;

            foreach (var cand in candidates)
            {
                var candTokens = NormalizeString(PrepareName(cand.Key));
                ApplyAbbreviationMappings(candTokens);
                if (candTokens.Count == 0) continue;

                var score = CalculateJaccardSimilarity(reqTokens, candTokens);
                if (score >= FuzzyMatchThreshold)
                {
                    int lengthDiff = Math.Abs((cand.Key?.Length ?? 0) - requestedName.Length);

                    // When two scores are equal (within a tiny tolerance), the key whose length is
                    // closer to the requested name wins. On a full tie, the earlier candidate is
                    // kept.
                    if (score > bestScore || (Math.Abs(score - bestScore) < 0.000000001 && lengthDiff < bestLengthDiff))
                    {
                        bestScore = score;
                        bestKey = cand.Key;
                        bestLengthDiff = lengthDiff;
                    }
                }
            }

            return bestKey != null ? (bestKey, bestScore) : null;
        }

        /// <summary>
        /// Always returns a non-empty, ascending list. Any exception in the first two sources is
        /// logged and the next source is tried.
        /// </summary>
        public static IReadOnlyList<double> GetAvailableDiameters(Document doc, ConduitType conduitType)
        {
            // Method 1 (primary): RoutingPreferenceManager
            try
            {
                var rpm = conduitType.RoutingPreferenceManager;
                if (rpm != null)
                {
                    // A type with no segment rules, or whose segments give no sizes, drops through
                    // to the size settings.
                    int numRules = rpm.GetNumberOfRules(RoutingPreferenceRuleGroupType.Segments);
                    if (numRules > 0)
                    {
                        // A SortedSet removes diameters shared by several segments and returns
                        // them in ascending order.
                        var dims = new SortedSet<double>();
                        for (int i = 0; i < numRules; i++)
                        {
                            var rule = rpm.GetRule(RoutingPreferenceRuleGroupType.Segments, i);
                            var segId = rule?.MEPPartId;
                            // Rules without a valid part id are ignored, and so are ids whose
                            // element is not a Segment.
                            if (segId != null && segId != ElementId.InvalidElementId)
                            {
                                if (doc.GetElement(segId) is Autodesk.Revit.DB.Segment segment)
                                {
                                    foreach (var size in segment.GetSizes())
                                    {
                                        dims.Add(size.NominalDiameter);
                                    }
                                }
                            }
                        }
                        if (dims.Count > 0)
                        {
                            return dims.ToList();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error_RoutingPreferenceManager_for" + conduitType.Name + "Error_Falling_back_to_graveyards", ex);
            }

            // Method 2 (fallback): ConduitSizeSettings
            try
            {
                // Load sizes from project settings
                var sizeSettings = ConduitSizeSettings.GetConduitSizeSettings(doc);
                // The settings are put into a list so they can be enumerated several times: once
                // for the substring pass, once for the fuzzy search, and once for the key lookup.
                var settingsList = sizeSettings as IList<KeyValuePair<string, Autodesk.Revit.DB.Electrical.ConduitSizes>>
                                   ?? sizeSettings?.ToList()
                                   ?? new List<KeyValuePair<string, Autodesk.Revit.DB.Electrical.ConduitSizes>>();

                string conduitName = conduitType.Name;

                // First attempt exact string or substring matches
                var dims = new SortedSet<double>();
                foreach (var kvp in settingsList)
                {
                    // The first entry, in settings order, that equals the type name or contains it
                    // (or is contained by it) supplies all the sizes. The break then stops the
                    // search, so later matching entries are not merged in.
                    if (string.Equals(kvp.Key, conduitName, StringComparison.OrdinalIgnoreCase) ||
                        conduitName.IndexOf(kvp.Key, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        kvp.Key.IndexOf(conduitName, StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        foreach (var size in kvp.Value)
                        {
                            dims.Add(size.NominalDiameter);
                        }
                        break;
                    }
                }

                // Second attempt: fuzzy tokenized string matching
                if (dims.Count == 0)
                {
                    // The fuzzy search returns only a key, so the list is scanned again to find
                    // that key's sizes.
                    var bestMatch = FindBestFuzzyMatch(conduitName, settingsList);
                    if (bestMatch != null)
                    {
                        foreach (var kvp in settingsList)
                        {
                            if (string.Equals(kvp.Key, bestMatch.Value.ExactKey, StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var size in kvp.Value)
                                {
                                    dims.Add(size.NominalDiameter);
                                }
                                break;
                            }
                        }
                    }
                }

                if (dims.Count > 0)
                {
                    return dims.ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error_ConduitSizeSettings_for" + conduitType.Name + "Error_Falling_back_to_building", ex);
            }

            // Method 3 (last resort): all conduit sizes of the project
            return GetDefaultDiameters(doc);
        }

        /// <summary>
        /// Collects the nominal diameters of every entry in the project's size settings into one
        /// sorted, de-duplicated list. This ignores which type each size belongs to.
        /// </summary>
        public static IReadOnlyList<double> GetDefaultDiameters(Document doc)
        {
            try
            {
                var sizeSettings = ConduitSizeSettings.GetConduitSizeSettings(doc);
                var dims = new SortedSet<double>();
                foreach (var typeSizes in sizeSettings)
                {
                    foreach (var size in typeSizes.Value)
                    {
                        dims.Add(size.NominalDiameter);
                    }
                }

                if (dims.Count > 0)
                {
                    return dims.ToList();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Error_ConduitSizeSettings_for_fallback", ex);
            }

            // Standard fallback customary conduit sizes in feet
            return new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 2.5, 3.0, 3.5, 4.0 }.Select(i => i / 12.0).ToList();
        }

        /// <summary>
        /// Merges two bend allowances into one that both can accept. A null side defers to the
        /// other side, and two nulls give _90Degrees. If either side is None or _90Degrees, the
        /// result is _90Degrees. Any with Any stays Any.
        /// </summary>
        public static AllowedBends CombineAngles(AllowedBends? currentAngle, AllowedBends? newAngle)
        {
            if (currentAngle == null && newAngle == null)
                return AllowedBends._90Degrees;
            if (currentAngle == null)
                return newAngle.Value;
            if (newAngle == null)
                return currentAngle.Value;

            if ((currentAngle == AllowedBends.None || currentAngle == AllowedBends._90Degrees) ||
                (newAngle == AllowedBends.None || newAngle == AllowedBends._90Degrees))
            {
                return AllowedBends._90Degrees;
            }

            if (currentAngle == AllowedBends.Any && newAngle == AllowedBends.Any)
                return AllowedBends.Any;

            // A value counts as allowing 45-degree bends if it is _45Degrees, _90And45Degrees or
            // Any. For example, _45Degrees combined with Any gives _90And45Degrees.
            bool current45 = currentAngle == AllowedBends._45Degrees || currentAngle == AllowedBends._90And45Degrees || currentAngle == AllowedBends.Any;
            bool new45 = newAngle == AllowedBends._45Degrees || newAngle == AllowedBends._90And45Degrees || newAngle == AllowedBends.Any;

            if (current45 && new45)
                return AllowedBends._90And45Degrees;

            // Reached when at least one side lacks 45-degree support, for example a value outside
            // the ones checked above.
            return AllowedBends._90Degrees;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// CallerMemberName fills in the name when this is called without an argument; the TypeName
        /// setter passes the name explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
