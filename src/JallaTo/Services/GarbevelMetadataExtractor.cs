/*
 * Collects a name, a category and a string-keyed parameter map for a Revit element, then shapes
 * them into a dictionary ready for JSON. Extract fills the map in a fixed order: instance built-in
 * fields, instance identity-data parameters, type fields, type identity-data parameters, then the
 * type name. Each step skips keys that are already present, so earlier sources win. Values go
 * through ReadParameterValue, which prefers the formatted display string, and API exceptions are
 * swallowed so that unreadable data just leaves its keys out.
 */
using System.Collections.Generic;
using System.Globalization;
using Autodesk.Revit.DB;

namespace JallaTo.Services;

public sealed class GarbevelElementMetadata
{
    public string Name { get; set; }
    public string Category { get; set; }
    /// <summary>
    /// Extract never stores a blank value in this map.
    /// </summary>
    public Dictionary<string, string> Parameters { get; set; } = new();
}

internal static class GarbevelMetadataExtractor
{
    /// <summary>
    /// Each entry pairs a built-in parameter with lookup names. The first name is the key written
    /// to the map, and every name is tried with LookupParameter when the built-in gives no value.
    /// </summary>
    private static readonly (BuiltInParameter? BuiltIn, string[] Fallbacks)[] NativeFields =
    {
        (BuiltInParameter.ALL_MODEL_MARK, new[] { "Mark", "Marca" }),
        (BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, new[] { "Comments", "Comentarios" }),
        (BuiltInParameter.ALL_MODEL_DESCRIPTION, new[] { "Description", "Descripción" }),
        (BuiltInParameter.HOST_AREA_COMPUTED, new[] { "Area", "Área" }),
        (BuiltInParameter.HOST_VOLUME_COMPUTED, new[] { "Volume", "Volumen" }),
        (BuiltInParameter.CURVE_ELEM_LENGTH, new[] { "Length", "Longitud" }),
        (BuiltInParameter.ELEM_FAMILY_PARAM, new[] { "Family", "Familia" }),
        (BuiltInParameter.ELEM_FAMILY_AND_TYPE_PARAM, new[] { "Family and Type", "Familia y tipo" })
    };

    /// <summary>
    /// Read from the type after the instance fields, so the type mark fills "Mark" only when the
    /// instance has no mark.
    /// </summary>
    private static readonly (BuiltInParameter? BuiltIn, string[] Fallbacks)[] TypeNativeFields =
    {
        (BuiltInParameter.ALL_MODEL_TYPE_MARK, new[] { "Mark", "Marca" }),
        (BuiltInParameter.ALL_MODEL_DESCRIPTION, new[] { "Description", "Descripción" })
    };

    /// <summary>
    /// A null element still yields metadata with an empty name and the category "General". A null
    /// doc skips the type steps, leaving only the parameter and name fallbacks in TryAddTypeName.
    /// </summary>
    public static GarbevelElementMetadata Extract(Element element, Document doc)
    {
        var meta = new GarbevelElementMetadata
        {
            Name = element?.Name ?? string.Empty,
            Category = element?.Category?.Name ?? "General"
        };

        if (element == null)
            return meta;

        foreach (var (builtIn, names) in NativeFields)
            TryAddParameter(meta.Parameters, element, builtIn, names);

        // Example: if the instance's Mark is "A1" and the type mark is "T-3", the map keeps "Mark"
        // as "A1".
        TryAddIdentityDataParameters(meta.Parameters, element);
        MergeTypeParameters(meta.Parameters, element, doc);
        TryAddTypeName(meta.Parameters, element, doc);
        return meta;
    }

    /// <summary>Builds the JSON-ready payload for one element's metadata.</summary>
    public static Dictionary<string, object> ToJsonObject(GarbevelElementMetadata meta, string elementId = null)
    {
        if (meta == null)
            return new Dictionary<string, object>();

        // When Parameters is set, this is the metadata's own dictionary, so adding Category below
        // also changes the caller's object.
        var parameters = meta.Parameters ?? new Dictionary<string, string>();

        // An existing "Category" parameter is left as it is.
        if (!string.IsNullOrWhiteSpace(meta.Category) &&
            !parameters.ContainsKey("Category"))
        {
            parameters["Category"] = meta.Category;
        }

        var payload = new Dictionary<string, object>
        {
            ["name"] = meta.Name ?? string.Empty,
            ["category"] = meta.Category ?? "General",
            ["parameters"] = parameters
        };

        // revit_id is only included when an id string is supplied.
        if (!string.IsNullOrWhiteSpace(elementId))
            payload["revit_id"] = elementId;

        return payload;
    }

    /// <summary>
    /// An InvalidElementId type id means there is no type. An exception keeps whatever was added
    /// before it was thrown.
    /// </summary>
    private static void MergeTypeParameters(Dictionary<string, string> target, Element element, Document doc)
    {
        if (target == null || element == null || doc == null)
            return;

        try
        {
            var typeId = element.GetTypeId();
            if (typeId == null || typeId == ElementId.InvalidElementId)
                return;

            var type = doc.GetElement(typeId);
            if (type == null)
                return;

            foreach (var (builtIn, names) in TypeNativeFields)
                TryAddParameter(target, type, builtIn, names);

            TryAddIdentityDataParameters(target, type);
        }
        catch
        {
            // Type parameters are optional enrichment only.
        }
    }

    private static void TryAddIdentityDataParameters(
        Dictionary<string, string> target,
        Element element)
    {
        if (target == null || element == null)
            return;

        try
        {
            foreach (Parameter param in element.Parameters)
            {
                if (param?.Definition == null || !param.HasValue)
                    continue;
                // Only parameters in the Identity Data group are taken, keyed by their definition
                // name; keys already in the map are skipped.
                if (param.Definition.GetGroupTypeId() != GroupTypeId.IdentityData)
                    continue;

                var key = param.Definition.Name;
                if (string.IsNullOrWhiteSpace(key) || target.ContainsKey(key))
                    continue;

                var value = ReadParameterValue(param);
                if (!string.IsNullOrWhiteSpace(value))
                    target[key] = value;
            }
        }
        catch
        {
            // Enrichment only; ignore API edge cases.
        }
    }

    /// <summary>
    /// The type name is looked for in order: the name of the ElementType, then SYMBOL_NAME_PARAM or
    /// its lookup names, then the element's own name.
    /// </summary>
    private static void TryAddTypeName(Dictionary<string, string> target, Element element, Document doc)
    {
        if (target == null || element == null)
            return;

        if (target.ContainsKey("Type Name"))
            return;

        try
        {
            var typeId = element.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId && doc != null)
            {
                var type = doc.GetElement(typeId) as ElementType;
                if (type != null && !string.IsNullOrWhiteSpace(type.Name))
                {
                    target["Type Name"] = type.Name;
                    return;
                }
            }
        }
        catch
        {
            // Fall through to parameter/name fallbacks.
        }

        TryAddParameter(
            target,
            element,
            BuiltInParameter.SYMBOL_NAME_PARAM,
            new[] { "Type Name", "Nombre de tipo" });

        if (!target.ContainsKey("Type Name") && !string.IsNullOrWhiteSpace(element.Name))
            target["Type Name"] = element.Name;
    }

    /// <summary>
    /// names[0] is both the map key and the first lookup name; if that key already exists, nothing
    /// is read.
    /// </summary>
    private static void TryAddParameter(
        Dictionary<string, string> target,
        Element element,
        BuiltInParameter? builtIn,
        params string[] names)
    {
        if (target == null || element == null || names == null || names.Length == 0)
            return;

        var primaryName = names[0];
        if (target.ContainsKey(primaryName))
            return;

        Parameter param = null;
        if (builtIn.HasValue)
        {
            try
            {
                param = element.get_Parameter(builtIn.Value);
            }
            catch
            {
                param = null;
            }
        }

        // When the built-in is missing or has no value, the names are tried in order and the first
        // with a value wins. If none has a value, param is left as the last lookup result and
        // ReadParameterValue returns null for it.
        if (param == null || !param.HasValue)
        {
            foreach (var name in names)
            {
                try
                {
                    param = element.LookupParameter(name);
                    if (param != null && param.HasValue)
                        break;
                }
                catch
                {
                    param = null;
                }
            }
        }

        var value = ReadParameterValue(param);
        if (!string.IsNullOrWhiteSpace(value))
            target[primaryName] = value;
    }

    private static string ReadParameterValue(Parameter parameter)
    {
        if (parameter == null || !parameter.HasValue)
            return null;

        try
        {
            // The formatted string comes first, followed by the raw string, and only then the raw
            // stored number; every text value is trimmed.
            var displayValue = parameter.AsValueString();
            if (!string.IsNullOrWhiteSpace(displayValue))
                return displayValue.Trim();

            displayValue = parameter.AsString();
            if (!string.IsNullOrWhiteSpace(displayValue))
                return displayValue.Trim();

            switch (parameter.StorageType)
            {
                case StorageType.Double:
                    // Raw doubles are in Revit internal units with four decimals, so 2.5 becomes
                    // "2.5000".
                    return parameter.AsDouble().ToString("F4", CultureInfo.InvariantCulture);
                case StorageType.Integer:
                    return parameter.AsInteger().ToString(CultureInfo.InvariantCulture);
                case StorageType.ElementId:
                    // An ElementId falls back to its numeric value; an invalid id gives null.
                    var ele = parameter.AsElementId();
                    if (ele != null && ele != ElementId.InvalidElementId)
                        return ele.Value.ToString(CultureInfo.InvariantCulture);
                    break;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }
}
