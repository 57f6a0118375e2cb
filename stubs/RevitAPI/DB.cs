// Stand-in for Revit's API (Autodesk.Revit.DB), which can't be had outside Revit: only the types
// and members the add-in calls, with constructors and setters so a test can build a document.
using System.Collections;

namespace Autodesk.Revit.DB
{
    public class Document
    {
        public Document(string title)
        {
            Title = title;
        }

        public string Title { get; set; }

        /// <summary>Every element of the model, element types included.</summary>
        public List<Element> Elements { get; } = new List<Element>();

        public Element GetElement(ElementId id) => Elements.FirstOrDefault(e => e.Id == id);
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private readonly Document _document;
        private bool _skipTypes;

        public FilteredElementCollector(Document document)
        {
            _document = document;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _skipTypes = true;
            return this;
        }

        /// <summary>
        /// This stub enumerates every element even when no filter has been applied, whereas Revit
        /// throws an InvalidOperationException when a collector with no filter applied is iterated.
        /// </summary>
        public IEnumerator<Element> GetEnumerator() =>
            _document.Elements.Where(e => !(_skipTypes && e is ElementType)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Element
    {
        public ElementId Id { get; set; } = ElementId.InvalidElementId;
        public Category Category { get; set; }
        public string Name { get; set; } = "";
        public bool ViewSpecific { get; set; }
        public BoundingBoxXYZ BoundingBox { get; set; }
        public GeometryElement Geometry { get; set; }
        public ElementId TypeId { get; set; } = ElementId.InvalidElementId;
        public List<Parameter> Parameters { get; } = new List<Parameter>();

        /// <summary>
        /// The view argument is ignored and the same box comes back. Revit gives the model box for
        /// a null view and the box as shown in that view otherwise.
        /// </summary>
        public BoundingBoxXYZ get_BoundingBox(View view) => BoundingBox;

        /// <summary>
        /// The options are ignored, so detail level and the other flags change nothing, while Revit
        /// builds the geometry according to them.
        /// </summary>
        public GeometryElement get_Geometry(Options options) => Geometry;

        public ElementId GetTypeId() => TypeId;

        public Parameter get_Parameter(BuiltInParameter parameterId) =>
            Parameters.FirstOrDefault(p => p.BuiltIn == parameterId);

        public Parameter LookupParameter(string name) =>
            Parameters.FirstOrDefault(p => p.Definition.Name == name);
    }

    public class ElementType : Element { }

    public class FamilySymbol : ElementType
    {
        public string FamilyName { get; set; } = "";
    }

    public class FamilyInstance : Element
    {
        public FamilySymbol Symbol { get; set; }
    }

    public class Family : Element { }
    public class ProjectInfo : Element { }
    public class BasePoint : Element { }
    public class Material : Element { }
    public class ReferencePlane : Element { }
    public class RevitLinkInstance : Element { }
    public class Wall : Element { }
    public class Floor : Element { }
    public class RoofBase : Element { }
    public class Ceiling : Element { }
    public class MEPCurve : Element { }
    public class View : Element { }
    public class ElementSet { }

    public class ElementId : IEquatable<ElementId>
    {
        public ElementId(long id)
        {
            Value = id;
        }

        public static ElementId InvalidElementId { get; } = new ElementId(-1);

        public long Value { get; }

        public bool Equals(ElementId other) => other is not null && other.Value == Value;
        public override bool Equals(object obj) => Equals(obj as ElementId);
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public static bool operator ==(ElementId a, ElementId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ElementId a, ElementId b) => !(a == b);
    }

    public enum CategoryType { Model, Annotation, Internal }

    public class Category
    {
        public Category(string name, BuiltInCategory id, CategoryType categoryType = CategoryType.Model)
        {
            Name = name;
            Id = new ElementId((long)id);
            CategoryType = categoryType;
        }

        public string Name { get; }
        public ElementId Id { get; }
        public CategoryType CategoryType { get; }
    }

    /// <summary>Revit's own numeric values.</summary>
    public enum BuiltInCategory
    {
        OST_Walls = -2000011,
        OST_Floors = -2000032,
        OST_Roofs = -2000035,
        OST_Ceilings = -2000038,
        OST_GenericModel = -2000151,
        OST_Hardscape = -2001036,
        OST_Parking = -2001180,
        OST_Roads = -2001220,
        OST_Planting = -2001360,
        OST_StructuralFraming = -2001320,
        OST_StructuralColumns = -2001330,
        OST_Columns = -2000100,
        OST_PipeFitting = -2008049,
        OST_PipeAccessory = -2008055,
        OST_DuctFitting = -2008010,
        OST_DuctAccessory = -2008016,
        OST_ConduitFitting = -2008128,
        OST_CableTrayFitting = -2008126,
        OST_Doors = -2000023,
        OST_Windows = -2000014,
        OST_SpecialityEquipment = -2001350,
        OST_Furniture = -2000080,
        OST_FurnitureSystems = -2001100,
        OST_Casework = -2001000,
        OST_FireAlarmDevices = -2008085,
        OST_SecurityDevices = -2008079,
        OST_NurseCallDevices = -2008077,
        OST_CommunicationDevices = -2008081,
        OST_DataDevices = -2008083,
        OST_TelephoneDevices = -2008075,
        OST_LightingFixtures = -2001120,
        OST_LightingDevices = -2008087,
        OST_PlumbingFixtures = -2001160,
        OST_PlumbingEquipment = -2008234,
        OST_Toposolid = -2001079,
        OST_Topography = -2001340,
        OST_Cameras = -2000500,
        OST_Materials = -2000700,
        OST_Grids = -2000220,
        OST_Levels = -2000240,
    }

    public enum BuiltInParameter
    {
        ALL_MODEL_MARK,
        ALL_MODEL_INSTANCE_COMMENTS,
        ALL_MODEL_DESCRIPTION,
        ALL_MODEL_TYPE_MARK,
        HOST_AREA_COMPUTED,
        HOST_VOLUME_COMPUTED,
        CURVE_ELEM_LENGTH,
        ELEM_FAMILY_PARAM,
        ELEM_FAMILY_AND_TYPE_PARAM,
        SYMBOL_NAME_PARAM,
    }

    public enum StorageType { None, Integer, Double, String, ElementId }

    public class Parameter
    {
        private readonly object _value;
        private readonly string _valueString;

        /// <summary>
        /// The storage type follows the value: string, double, int or ElementId; null has no value.
        /// valueString is the formatted display text that AsValueString gives.
        /// </summary>
        public Parameter(string name, object value, string valueString = null,
            BuiltInParameter? builtIn = null, ForgeTypeId groupTypeId = null)
        {
            Definition = new Definition(name, groupTypeId ?? new ForgeTypeId(""));
            BuiltIn = builtIn;
            _value = value;
            _valueString = valueString;
            StorageType = value switch
            {
                string => StorageType.String,
                double => StorageType.Double,
                int => StorageType.Integer,
                ElementId => StorageType.ElementId,
                _ => StorageType.None
            };
        }

        public Definition Definition { get; }
        public BuiltInParameter? BuiltIn { get; }
        public StorageType StorageType { get; }
        public bool HasValue => _value != null;

        public string AsValueString() => _valueString;
        public string AsString() => _value as string;
        public double AsDouble() => _value is double d ? d : 0;
        public int AsInteger() => _value is int i ? i : 0;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
    }

    public class Definition
    {
        private readonly ForgeTypeId _groupTypeId;

        public Definition(string name, ForgeTypeId groupTypeId)
        {
            Name = name;
            _groupTypeId = groupTypeId;
        }

        public string Name { get; }

        public ForgeTypeId GetGroupTypeId() => _groupTypeId;
    }

    public class ForgeTypeId : IEquatable<ForgeTypeId>
    {
        public ForgeTypeId(string typeId)
        {
            TypeId = typeId ?? "";
        }

        public string TypeId { get; }

        public bool Equals(ForgeTypeId other) => other is not null && other.TypeId == TypeId;
        public override bool Equals(object obj) => Equals(obj as ForgeTypeId);
        public override int GetHashCode() => TypeId.GetHashCode();
        public static bool operator ==(ForgeTypeId a, ForgeTypeId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ForgeTypeId a, ForgeTypeId b) => !(a == b);
    }

    public static class GroupTypeId
    {
        public static ForgeTypeId IdentityData => new ForgeTypeId("identityData");
    }
}
