// Stand-in for the Autodesk Revit API (RevitAPI.dll / RevitAPIUI.dll) written for this code base, not the real API.
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Structure;

namespace Autodesk.Revit.Creation
{
    /// <summary>Which centre plane of a beam or column an opening is cut along.</summary>
    public enum eRefFace
    {
        CenterX,
        CenterY,
        CenterZ
    }

    /// <summary>
    /// Makes elements in a document (reached as <c>Document.Create</c>). Each method needs an
    /// open transaction and adds an element built from what it was given.
    /// </summary>
    public partial class Document
    {
        private readonly Autodesk.Revit.DB.Document document;

        internal Document(Autodesk.Revit.DB.Document document)
        {
            this.document = document;
        }

        /// <summary>An instance of the symbol at a point on the level.</summary>
        public FamilyInstance NewFamilyInstance(XYZ location, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            document.EnsureModifiable("NewFamilyInstance");
            FamilyInstance instance = Place(symbol, level, structuralType, new LocationPoint(location));
            if (structuralType == StructuralType.Column)
            {
                instance.AddParameter(new Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_PARAM, StorageType.ElementId, level?.Id ?? ElementId.InvalidElementId));
                instance.AddParameter(new Parameter(BuiltInParameter.FAMILY_BASE_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0));
                instance.AddParameter(new Parameter(BuiltInParameter.FAMILY_TOP_LEVEL_OFFSET_PARAM, StorageType.Double, 0.0));
            }

            return instance;
        }

        /// <summary>An instance of the symbol along a curve on the level (beams, braces).</summary>
        public FamilyInstance NewFamilyInstance(Curve curve, FamilySymbol symbol, Level level, StructuralType structuralType)
        {
            document.EnsureModifiable("NewFamilyInstance");
            if (curve == null || !curve.IsBound)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The curve must be bound.");
            }

            FamilyInstance instance = Place(symbol, level, structuralType, new LocationCurve(curve));
            instance.AddParameter(new Parameter(BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM, StorageType.ElementId, level?.Id ?? ElementId.InvalidElementId));
            instance.AddParameter(new Parameter(BuiltInParameter.Y_JUSTIFICATION, StorageType.Integer, 0));
            instance.AddParameter(new Parameter(BuiltInParameter.Z_JUSTIFICATION, StorageType.Integer, 0));
            instance.AddParameter(new Parameter(BuiltInParameter.YZ_JUSTIFICATION, StorageType.Integer, 0));
            instance.AddParameter(new Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE, StorageType.Double, 0.0));
            return instance;
        }

        /// <summary>An opening in a beam or column.</summary>
        public Opening NewOpening(Element famInstElement, CurveArray profile, eRefFace iFace)
        {
            // Beyond the empty check, the profile's curves and iFace never reach the Opening,
            // whereas Revit cuts the opening from the profile along the chosen centre plane.
            document.EnsureModifiable("NewOpening");
            if (famInstElement == null || profile == null || profile.Size == 0)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The host or the profile is missing.");
            }

            return new Opening(document, famInstElement);
        }

        public FamilyInstance NewElbowFitting(Connector connector1, Connector connector2) =>
            Fitting(RoutingPreferenceRuleGroupType.Elbows, connector1, connector2);

        public FamilyInstance NewTeeFitting(Connector connector1, Connector connector2, Connector connector3) =>
            Fitting(RoutingPreferenceRuleGroupType.Junctions, connector1, connector2, connector3);

        public FamilyInstance NewCrossFitting(Connector connector1, Connector connector2, Connector connector3, Connector connector4) =>
            Fitting(RoutingPreferenceRuleGroupType.Crosses, connector1, connector2, connector3, connector4);

        public FamilyInstance NewTransitionFitting(Connector connector1, Connector connector2) =>
            Fitting(RoutingPreferenceRuleGroupType.Transitions, connector1, connector2);

        public FamilyInstance NewUnionFitting(Connector connector1, Connector connector2) =>
            Fitting(RoutingPreferenceRuleGroupType.Unions, connector1, connector2);

        private FamilyInstance Place(FamilySymbol symbol, Level level, StructuralType structuralType, Location location)
        {
            // Only IsValidObject is checked, whereas Revit also throws when the symbol has not
            // been activated with FamilySymbol.Activate.
            if (symbol == null || !symbol.IsValidObject)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The family symbol is missing.");
            }

            var instance = new FamilyInstance(document, symbol)
            {
                Location = location,
                LevelId = level?.Id ?? ElementId.InvalidElementId,
                StructuralType = structuralType
            };
            instance.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS, StorageType.String, string.Empty));
            instance.AddParameter(new Parameter(BuiltInParameter.ALL_MODEL_MARK, StorageType.String, string.Empty));
            return instance;
        }

        /// <summary>
        /// A fitting joined to the given connectors: its symbol is the first rule of the group in
        /// the routing preferences of the first connector's curve type (none when there is no
        /// rule); it sits at the mean of the connector origins with one connector facing each.
        /// </summary>
        private FamilyInstance Fitting(RoutingPreferenceRuleGroupType group, params Connector[] connectors)
        {
            document.EnsureModifiable("New fitting");
            if (connectors.Any(connector => connector == null) || connectors.Distinct().Count() != connectors.Length)
            {
                throw new Autodesk.Revit.Exceptions.ArgumentException("The connectors are missing or repeated.");
            }

            Element owner = connectors[0].Owner;
            FamilySymbol symbol = null;
            // The first rule of the group is taken whatever the connector sizes are, and when
            // there is no rule the fitting gets a null symbol, whereas Revit matches rules against
            // their size criteria and fails to place a fitting when none applies.
            if (owner != null && document.GetElement(owner.GetTypeId()) is MEPCurveType type
                && type.RoutingPreferenceManager.GetNumberOfRules(group) > 0)
            {
                symbol = document.GetElement(type.RoutingPreferenceManager.GetRule(group, 0).MEPPartId) as FamilySymbol;
            }

            XYZ centre = connectors.Select(connector => connector.Origin).Aggregate((sum, next) => sum + next) / connectors.Length;
            var fitting = new FamilyInstance(document, symbol)
            {
                Location = new LocationPoint(centre),
                LevelId = owner?.LevelId ?? ElementId.InvalidElementId
            };
            if (fitting.Category == null)
            {
                BuiltInCategory category = owner switch
                {
                    Duct => BuiltInCategory.OST_DuctFitting,
                    Conduit => BuiltInCategory.OST_ConduitFitting,
                    _ => BuiltInCategory.OST_PipeFitting
                };
                fitting.Category = Category.GetCategory(document, category);
            }

            foreach (Connector connector in connectors)
            {
                Connector own = fitting.MEPModel.ConnectorManager.AddConnector(
                    new Connector(fitting, connector.Origin, connector.CoordinateSystem.BasisZ.Negate()));
                own.ConnectTo(connector);
            }

            return fitting;
        }
    }
}
