/*
 * Classifies Revit elements for export using built-in categories, .NET types and case-insensitive
 * substring matches on category, element, family and type names, with both English and Spanish
 * spellings. ShouldExport is the gate that accepts or rejects an element. The Is* predicates then
 * sort accepted elements into groups such as host, hardscape, topography, planting, structural and
 * MEP, and RequiresFineDetailGeometry ORs several of them together. Name matching goes through
 * BuildExportHaystack and ContainsAny, and land-grass tokens block the hardscape and grass
 * haystack matches.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace JallaTo.Services
{
    /// <summary>
    /// Exports visible building elements that have geometry in the document.
    /// </summary>
    internal static class GarbevelElementFilter
    {
        /// <summary>
        /// Checks run from cheapest to most specific, and a null Category is rejected before any
        /// Category property is read; only model-category elements get past the category-type
        /// checks.
        /// </summary>
        public static bool ShouldExport(Element element)
        {
            if (element == null)
                return false;
            if (element.ViewSpecific)
                return false;
            if (element is Family ||
                element is ProjectInfo ||
                element is BasePoint ||
                element is Material ||
                element is ReferencePlane ||
                element is RevitLinkInstance)
                return false;
            if (element.Category == null)
                return false;
            if (element.Category.CategoryType == CategoryType.Annotation)
                return false;
            if (element.Category.CategoryType != CategoryType.Model)
                return false;

            // When no built-in category resolves, only the name checks below apply.
            BuiltInCategory? builtIn = GetBuiltInCategory(element.Category);
            if (builtIn.HasValue && ShouldSkipBuiltInCategory(builtIn.Value))
                return false;

            var catName = element.Category.Name ?? string.Empty;
            // ContainsAny ignores case and matches substrings, so any category name containing one
            // of these words anywhere is rejected.
            if (ContainsAny(catName, "Model Lines", "Model Line", "Matchline", "Path of Travel",
                    "Contour Lines", "Property Line", "Property Lines", "Sun Path", "Point Clouds",
                    "Materials", "Materiales", "Areas", "Áreas", "Entourage"))
                return false;

            return true;
        }

        /// <summary>
        /// This is a plain type test, so a null element gives false.
        /// </summary>
        public static bool IsHostElement(Element element) =>
            element is Wall ||
            element is Floor ||
            element is RoofBase ||
            element is Ceiling;

        /// <summary>
        /// Topography and planting are ruled out first, so an element that also matches a hardscape
        /// name counts only in those groups. After that come built-in categories, category names
        /// and finally the combined name haystack.
        /// </summary>
        public static bool IsHardscapeElement(Element element)
        {
            if (element == null)
                return false;

            if (IsTopographyElement(element) || IsPlantingElement(element))
                return false;

            BuiltInCategory? builtIn = GetBuiltInCategory(element?.Category);
            if (builtIn == BuiltInCategory.OST_Hardscape ||
                builtIn == BuiltInCategory.OST_Parking ||
                builtIn == BuiltInCategory.OST_Roads)
                return true;

            if (ContainsAny(
                    element.Category?.Name ?? string.Empty,
                    "Hardscape", "Hardscapes", "Paving", "Pavement", "Pavimento", "Pavimentos",
                    "Site Component", "Componente de sitio", "Parking", "Estacionamiento", "Road",
                    "Roads", "Carretera", "Vial"))
                return true;

            // The haystack adds the element, family and type names, so an element whose family is
            // named with "Sidewalk" counts as hardscape even when its category does not.
            return MatchesHardscapeHaystack(BuildExportHaystack(element));
        }

        /// <summary>Family-host floors that should be treated as site-hardscape.</summary>
        public static bool IsSiteHardscapeFloor(Element element)
        {
            // Only floors pass, and only when their combined names match a hardscape token; for
            // example, a floor type named "Exterior Floor" matches, while a floor named
            // "LAND-GRASS" does not.
            if (!IsHostElement(element) || !(element is Floor))
                return false;

            return MatchesHardscapeHaystack(BuildExportHaystack(element));
        }

        /// <summary>
        /// This is checked by built-in category, then by category name, then by grass words in the
        /// combined names; land-grass naming only blocks the last of these.
        /// </summary>
        public static bool IsPlantingElement(Element element)
        {
            if (element?.Category == null)
                return false;

            BuiltInCategory? builtIn = GetBuiltInCategory(element.Category);
            if (builtIn == BuiltInCategory.OST_Planting)
                return true;

            if (ContainsAny(
                    element.Category.Name ?? string.Empty,
                    "Planting", "Plantación", "Plantacion", "Vegetation", "Vegetación", "Vegetacion"))
                return true;

            if (MatchesGrassVegetationHaystack(BuildExportHaystack(element)))
                return true;

            return false;
        }

        /// <summary>
        /// Joins the non-blank category name, element name and, for family instances or symbols,
        /// the family and type names with single spaces. A null element gives an empty string,
        /// which every haystack matcher treats as no match.
        /// </summary>
        public static string BuildExportHaystack(Element element)
        {
            if (element == null)
                return string.Empty;

            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(element.Category?.Name))
                parts.Add(element.Category.Name);
            if (!string.IsNullOrWhiteSpace(element.Name))
                parts.Add(element.Name);

            if (element is FamilyInstance fi)
            {
                if (!string.IsNullOrWhiteSpace(fi.Symbol?.FamilyName))
                    parts.Add(fi.Symbol.FamilyName);
                if (!string.IsNullOrWhiteSpace(fi.Symbol?.Name))
                    parts.Add(fi.Symbol.Name);
            }
            else if (element is FamilySymbol fs)
            {
                if (!string.IsNullOrWhiteSpace(fs.FamilyName))
                    parts.Add(fs.FamilyName);
                if (!string.IsNullOrWhiteSpace(fs.Name))
                    parts.Add(fs.Name);
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// The land-grass check runs first because those names also contain tokens such as "LAND-"
        /// and "GARBEVEL-LAND" that would otherwise count as hardscape. ContainsAny ignores case,
        /// so each upper and title-case pair matches the same text.
        /// </summary>
        private static bool MatchesHardscapeHaystack(string haystack)
        {
            if (string.IsNullOrWhiteSpace(haystack))
                return false;

            if (MatchesLandGrassNaming(haystack))
                return false;

            return ContainsAny(
                haystack,
                "HARDSCAPE", "Hardscape",
                "PAVING", "Paving",
                "PAVIMENT", "Paviment",
                "PAVIMENTO", "Pavimento",
                "PAISAJE", "Paisaje",
                "ADOQUIN", "Adoquin",
                "PAVER", "Paver",
                "SIDEWALK", "Sidewalk",
                "ACERA", "Acera",
                "DRIVEWAY", "Driveway",
                "ESTACIONAMIENTO", "Estacionamiento",
                "PARKING SURFACE", "Parking Surface",
                "EXTERIOR FLOOR", "Exterior Floor",
                "POOL DECK", "Pool Deck",
                "WALKWAY", "Walkway",
                "Sendero",
                "Camino",
                "PASARELA", "Pasarela",
                "CURB", "Curb",
                "BANQUETA", "Banqueta",
                "SITE-", "LAND-", "LAND ", "GARBEVEL-LAND", "GARBEVEL_LAND",
                "TERRENO", "Terreno",
                "EARTH FILL", "Earth Fill",
                "RELLENO", "Relleno");
        }

        /// <summary>
        /// Names carrying these tokens are kept out of both the hardscape and grass haystack
        /// matches.
        /// </summary>
        private static bool MatchesLandGrassNaming(string haystack) =>
            ContainsAny(
                haystack,
                "LAND-GRASS", "LAND_GRASS", "GARBEVEL-LAND-GRASS", "GARBEVEL_LAND_GRASS");

        /// <summary>
        /// "Grass" also occurs inside the land-grass tokens, so those names are excluded before
        /// this check.
        /// </summary>
        private static bool MatchesGrassVegetationHaystack(string haystack)
        {
            if (string.IsNullOrWhiteSpace(haystack))
                return false;

            if (MatchesLandGrassNaming(haystack))
                return false;

            return ContainsAny(
                haystack,
                "GRASS", "Grass",
                "GAZON", "Gazon",
                "GAZÓN", "Gazón",
                "CESPED", "Cesped",
                "CÉSPED", "Césped");
        }

        /// <summary>Structural framing / columns.</summary>
        public static bool IsStructuralProfileElement(Element element)
        {
            // The "Columns" name fallback also matches any category name containing "columns",
            // including "Structural Columns".
            if (element?.Category == null)
                return false;

            BuiltInCategory? builtIn = GetBuiltInCategory(element.Category);
            if (builtIn == BuiltInCategory.OST_StructuralFraming ||
                builtIn == BuiltInCategory.OST_StructuralColumns ||
                builtIn == BuiltInCategory.OST_Columns)
                return true;

            return ContainsAny(
                element.Category.Name ?? string.Empty,
                "Structural Framing", "Structural Columns", "Structural Column",
                "Columns", "Vigas estructurales", "Viga estructural",
                "Columnas estructurales", "Columna estructural");
        }

        /// <summary>
        /// This uses built-in categories only, so an element whose category does not resolve gives
        /// false.
        /// </summary>
        public static bool IsMepFittingElement(Element element)
        {
            BuiltInCategory? builtIn = GetBuiltInCategory(element?.Category);
            if (!builtIn.HasValue)
                return false;

            var bi = builtIn.Value;
            return bi == BuiltInCategory.OST_PipeFitting ||
                   bi == BuiltInCategory.OST_PipeAccessory ||
                   bi == BuiltInCategory.OST_DuctFitting ||
                   bi == BuiltInCategory.OST_DuctAccessory ||
                   bi == BuiltInCategory.OST_ConduitFitting ||
                   bi == BuiltInCategory.OST_CableTrayFitting;
        }

        /// <summary>
        /// This is a type test only; the category is not consulted.
        /// </summary>
        public static bool IsMepCurveElement(Element element) => element is MEPCurve;

        /// <summary>
        /// Groups doors, windows, equipment, furniture, casework and device categories by built-in
        /// category only, with no name fallback.
        /// </summary>
        public static bool IsDoorFurnitureDetailElement(Element element)
        {
            BuiltInCategory? builtIn = GetBuiltInCategory(element?.Category);
            if (!builtIn.HasValue)
                return false;

            var bi = builtIn.Value;
            return bi == BuiltInCategory.OST_Doors ||
                   bi == BuiltInCategory.OST_Windows ||
                   bi == BuiltInCategory.OST_SpecialityEquipment ||
                   bi == BuiltInCategory.OST_Furniture ||
                   bi == BuiltInCategory.OST_FurnitureSystems ||
                   bi == BuiltInCategory.OST_Casework ||
                   bi == BuiltInCategory.OST_FireAlarmDevices ||
                   bi == BuiltInCategory.OST_SecurityDevices ||
                   bi == BuiltInCategory.OST_NurseCallDevices ||
                   bi == BuiltInCategory.OST_CommunicationDevices ||
                   bi == BuiltInCategory.OST_DataDevices ||
                   bi == BuiltInCategory.OST_TelephoneDevices;
        }

        public static bool IsLightingFixtureElement(Element element)
        {
            BuiltInCategory? builtIn = GetBuiltInCategory(element?.Category);
            return builtIn == BuiltInCategory.OST_LightingFixtures ||
                   builtIn == BuiltInCategory.OST_LightingDevices;
        }

        /// <summary>
        /// A built-in category match wins; otherwise the category name is checked against English
        /// and Spanish spellings, with and without accents.
        /// </summary>
        public static bool IsPlumbingFixtureElement(Element element)
        {
            if (GetBuiltInCategory(element?.Category) == BuiltInCategory.OST_PlumbingFixtures)
                return true;

            return ContainsAny(
                element?.Category?.Name ?? string.Empty,
                "Plumbing Fixture", "Plumbing Fixtures", "Plomería", "Plomeria",
                "Fontanería", "Fontaneria", "Grifería", "Griferia");
        }

        public static bool IsPlumbingEquipmentElement(Element element)
        {
            if (GetBuiltInCategory(element?.Category) == BuiltInCategory.OST_PlumbingEquipment)
                return true;

            return ContainsAny(
                element?.Category?.Name ?? string.Empty,
                "Plumbing Equipment", "Plumbing Equipments",
                "Equipo de plomería", "Equipo de plomeria", "Equipos de plomería", "Equipos de plomeria",
                "Equipamiento de fontanería", "Equipamiento de fontaneria");
        }

        /// <summary>
        /// A FamilyInstance always qualifies, so the fixture and door checks only change the result
        /// for elements that are not family instances.
        /// </summary>
        public static bool RequiresFineDetailGeometry(Element element) =>
            IsHostElement(element)
            || IsHardscapeElement(element)
            || IsSiteHardscapeFloor(element)
            || IsTopographyElement(element)
            || IsStructuralProfileElement(element)
            || IsDoorFurnitureDetailElement(element)
            || IsLightingFixtureElement(element)
            || IsPlumbingFixtureElement(element)
            || IsPlumbingEquipmentElement(element)
            || element is FamilyInstance;

        /// <summary>
        /// The name is checked before the built-in category; "Topo" matches any category name
        /// containing it in any case.
        /// </summary>
        public static bool IsTopographyElement(Element element)
        {
            if (element?.Category == null)
                return false;

            if (ContainsAny(
                    element.Category.Name ?? string.Empty,
                    "Topography", "Topografía", "Toposolid", "Topo"))
                return true;

            BuiltInCategory? builtIn = GetBuiltInCategory(element.Category);
            if (!builtIn.HasValue)
                return false;

            var bi = builtIn.Value;
            return bi == BuiltInCategory.OST_Toposolid ||
                   bi == BuiltInCategory.OST_Topography;
        }

        /// <summary>
        /// Compares the raw int value of the category against a fixed list, mixing named members
        /// and literal ids; any match makes ShouldExport reject a model category.
        /// </summary>
        private static bool ShouldSkipBuiltInCategory(BuiltInCategory category)
        {
            int bi = (int)category;
            return bi == -2000575 ||
                   bi == (int)BuiltInCategory.OST_Cameras ||
                   bi == (int)BuiltInCategory.OST_Materials ||
                   bi == -2000182 ||
                   bi == -2003101 ||
                   bi == -2006000 ||
                   bi == -2008163 ||
                   bi == (int)BuiltInCategory.OST_Grids ||
                   bi == (int)BuiltInCategory.OST_Levels ||
                   bi == -2000560;
        }

        /// <summary>
        /// Casts the category id's long value to the enum, and any exception while reading it gives
        /// null, so callers treat the category as not built-in.
        /// </summary>
        private static BuiltInCategory? GetBuiltInCategory(Category category)
        {
            if (category == null)
                return null;

            try
            {
                return (BuiltInCategory)category.Id.Value;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns false for an empty source, skips empty search words and stops at the first hit.
        /// OrdinalIgnoreCase does not treat "é" and "e" as equal, which is why the word lists spell
        /// accented words both ways.
        /// </summary>
        private static bool ContainsAny(string source, params string[] values)
        {
            if (string.IsNullOrEmpty(source))
                return false;

            foreach (string value in values)
            {
                if (string.IsNullOrEmpty(value))
                    continue;
                if (source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }
    }
}
